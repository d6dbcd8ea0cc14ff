/*
 * Plain data holder for a parsed fixed-layout print job: the target printer name, a paper name and
 * the lines to draw. FixTemplatePrintTask.ParseTemplate fills PrinterName and Lines.
 */
using System;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using Com.Ralnolor.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Com.Ralnolor.PrintOrder
{
    public class FixTemplate
    {
        private String printerName;
        private String paperName;
        /// <summary>
        /// Drawn in array order on one page, so a later line paints over an earlier one where their
        /// boxes overlap.
        /// </summary>
        private FixTemplateLine[] lines;

        public string PrinterName
        {
            get
            {
                return printerName;
            }

            set
            {
                printerName = value;
            }
        }

        public string PaperName
        {
            get
            {
                return paperName;
            }

            set
            {
                paperName = value;
            }
        }

        public FixTemplateLine[] Lines
        {
            get
            {
                return lines;
            }

            set
            {
                lines = value;
            }
        }
    }
}
