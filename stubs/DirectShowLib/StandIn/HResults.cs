// Part of the DirectShow stand-in: the HRESULTs its objects return, with the text DsError gives.
namespace DirectShowLib.StandIn
{
    public static class HResults
    {
        public const int S_OK = 0;
        public const int S_FALSE = 1;
        public const int E_FAIL = unchecked((int)0x80004005);
        public const int E_INVALIDARG = unchecked((int)0x80070057);
        public const int E_NOTIMPL = unchecked((int)0x80004001);
        public const int E_ABORT = unchecked((int)0x80004004);
        public const int E_UNEXPECTED = unchecked((int)0x8000FFFF);
        public const int CLASS_E_NOTLICENSED = unchecked((int)0x80040112);
        public const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        public const int VFW_E_NO_ACCEPTABLE_TYPES = unchecked((int)0x80040207);
        public const int VFW_E_INVALID_DIRECTION = unchecked((int)0x80040208);
        public const int VFW_E_NOT_CONNECTED = unchecked((int)0x80040209);
        public const int VFW_E_CANNOT_CONNECT = unchecked((int)0x80040217);
        public const int VFW_E_NOT_IN_GRAPH = unchecked((int)0x8004025F);

        public static string GetText(int hr)
        {
            switch (hr)
            {
                case E_INVALIDARG: return "The parameter is incorrect.";
                case E_NOTIMPL: return "Not implemented.";
                case CLASS_E_NOTLICENSED: return "Class is not licensed for use.";
                case VFW_E_ALREADY_CONNECTED: return "The pin is already connected.";
                case VFW_E_NO_ACCEPTABLE_TYPES: return "No combination of media types was found for the connection.";
                case VFW_E_INVALID_DIRECTION: return "The pin directions are not compatible.";
                case VFW_E_NOT_CONNECTED: return "The pin is not connected.";
                case VFW_E_CANNOT_CONNECT: return "No combination of intermediate filters could be found to make the connection.";
                case VFW_E_NOT_IN_GRAPH: return "The filter is not in a filter graph.";
                // Codes with no case here, E_FAIL, E_ABORT and E_UNEXPECTED among them, get only
                // this hex text; DirectShowLib's DsError.GetErrorText takes its text from
                // AMGetErrorText instead.
                default: return string.Format("Error HRESULT 0x{0:X8}.", hr);
            }
        }
    }
}
