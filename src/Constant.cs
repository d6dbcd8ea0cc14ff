/*
 * Holds the shared string constants of the print client: keys read from the config dictionary,
 * type values written into outgoing JSON messages, and the URL prefixes FixImageLine checks to
 * choose how an image is loaded. All members are static readonly fields, so they are read without
 * creating an instance.
 */
using System;

namespace Com.Ralnolor.PrintOrder
{
    public sealed class Constant
    {
        public static readonly String CLIENT_ID_FILE = "client_id";
        public static readonly String CLIENT_ID = "client_id";
        public static readonly String RALNOLOR_VERSION = "ralnolor_version";
        public static readonly String BASE_DIR = "BASE_DIR";
        public static readonly String SERVICE_NAME = "SERVICE_NAME";
        public static readonly string DEFAULT_SERVICE_NAME = "SelleLor";
        public static readonly String HTTP_HOST_FORMAT = "http://{0}:{1}/";
        public static readonly String HTTP_URL = "http_url";
        public static readonly String HTTP_HOST = "http_host";
        public static readonly String HTTP_PORT = "http_port";
        public static readonly String HEARTBEAT = "heartbeat";
        public static readonly String PRINTER_LIST = "printer_list";
        public static readonly String GET_PRINTER_INFO = "get_printer_info";
        public static readonly String TEMPLATE_PRINT = "template_print";
        public static readonly String FIX_TEMPLATE_PRINT = "fix_template_print";
        public static readonly String EXIT = "exit";
        public static readonly String UPGRADE_UPGRADESERVICE = "upgrade_upgradeservice";

        public static readonly string PROTOCOL_PREFIX_HTTPS = "https://";
        public static readonly string PROTOCOL_PREFIX_HTTP = "http://";
        public static readonly string PROTOCOL_PREFIX_DATA = "data:";
    }
}
