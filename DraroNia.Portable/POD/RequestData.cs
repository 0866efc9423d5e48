namespace DraroNia.Portable.POD
{
    /// <summary>
    /// Who sends a report: the user's language and the client program.
    /// </summary>
    public sealed class RequestData
    {
        public RequestData(string lang, Client client)
        {
            Lang = lang;
            Client = client;
        }

        public string Lang { get; }

        public Client Client { get; }
    }

    public sealed class Client
    {
        public Client(string os, string version, string serial)
        {
            Os = os;
            Version = version;
            Serial = serial;
        }

        public string Os { get; }

        public string Version { get; }

        public string Serial { get; }
    }

    /// <summary>
    /// The tool a log is about.
    /// </summary>
    public sealed class ToolData
    {
        public ToolData(string serial, string type)
        {
            Serial = serial;
            Type = type;
        }

        public string Serial { get; }

        public string Type { get; }
    }
}
