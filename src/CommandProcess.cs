using System.Collections.Generic;

namespace Com.Ralnolor.PrintOrder
{
    /// <summary>
    /// Handles one command type received by PrintClient. The message is the whole JSON text of the
    /// command.
    /// </summary>
    public interface CommandProcess
    {
        void Exec(PrintClient printClient, IDictionary<string, string> config, string type, string requestId, string message);
    }
}
