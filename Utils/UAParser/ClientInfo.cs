namespace Utils.UAParser
{
    // the browser of a request, parsed from its User-Agent by the UAParser package
    public class ClientInfo : global::UAParser.ClientInfo
    {
        private static readonly global::UAParser.Parser _parser = global::UAParser.Parser.GetDefault();

        public ClientInfo(string userAgent)
            : this(_parser.Parse(userAgent ?? string.Empty))
        { }

        private ClientInfo(global::UAParser.ClientInfo info)
            : base(info.String, info.OS, info.Device, info.UA)
        { }
    }
}
