using System;
using System.IO;
using System.Net;
using System.Text;

namespace PolicyExecutionEngine.DataProvider
{
    /// <summary>
    /// Source of policies by id.
    /// </summary>
    public interface IDataProvider
    {
        /// <summary>
        /// The policy XML; throws when the policy cannot be had.
        /// </summary>
        string GetPolicy(Guid policyId);
    }

    /// <summary>
    /// The policy server settings: base64 of "client|username|base64 password|domain|service|urlsegment",
    /// where service is the server's base address and urlsegment the path of its policies.
    /// </summary>
    [Serializable]
    public class DravoVikConfiguration
    {
        public string Client { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
        public string Domain { get; private set; }
        public string Service { get; private set; }
        public string UrlSegment { get; private set; }

        /// <summary>
        /// Throws FormatException when the string is not base64 of six fields.
        /// </summary>
        public void Initialize(string configString)
        {
            var fields = Encoding.ASCII.GetString(Convert.FromBase64String(configString)).Split('|');
            if (fields.Length != 6)
                throw new FormatException("The policy server configuration must have six fields.");
            Client = fields[0];
            UserName = fields[1];
            Password = Encoding.UTF8.GetString(Convert.FromBase64String(fields[2]));
            Domain = fields[3];
            Service = fields[4];
            UrlSegment = fields[5];
        }
    }

    /// <summary>
    /// Fetches policies from the policy server: GET {service}/{urlsegment}/{policyId}?client={client}
    /// with basic authentication.
    /// </summary>
    public class DravoVikDataProvider : IDataProvider
    {
        private readonly DravoVikConfiguration _configuration;

        public DravoVikDataProvider(DravoVikConfiguration configuration)
        {
            _configuration = configuration;
        }

        public string GetPolicy(Guid policyId)
        {
            var address = $"{_configuration.Service.TrimEnd('/')}/{_configuration.UrlSegment.Trim('/')}/{policyId}?client={Uri.EscapeDataString(_configuration.Client)}";
            var request = (HttpWebRequest)WebRequest.Create(address);
            request.Timeout = 30000;
            var user = string.IsNullOrEmpty(_configuration.Domain) ? _configuration.UserName : _configuration.Domain + "\\" + _configuration.UserName;
            request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + _configuration.Password));
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
