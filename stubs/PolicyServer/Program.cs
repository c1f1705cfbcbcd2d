// Stand-in for the remote policy server ("DravoVik") that the Automation Manager's data provider
// fetches policies from. It serves the files <folder>/<policyId>.xml for
// GET <any path>/<policyId>, to callers that give its user name and password by basic
// authentication.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace PolicyServer
{
    internal static class Program
    {
        /// <summary>
        /// PolicyServer --user NAME --password PASSWORD [--prefix http://127.0.0.1:18210/] [--folder DIR]
        /// </summary>
        private static int Main(string[] args)
        {
            string prefix = "http://127.0.0.1:18210/", folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "policies"), user = null, password = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--prefix": prefix = args[i + 1]; break;
                    case "--folder": folder = args[i + 1]; break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                }
            }
            if (user == null || password == null)
            {
                Console.Error.WriteLine("Usage: PolicyServer --user NAME --password PASSWORD [--prefix URL] [--folder DIR]");
                return 2;
            }

            var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Serving policies from {folder} at {prefix}");
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                var policyId = Path.GetFileName(request.Url.AbsolutePath.TrimEnd('/'));
                var file = Guid.TryParse(policyId, out var id) ? Path.Combine(folder, id + ".xml") : null;
                if (request.Headers["Authorization"] != expected)
                    response.StatusCode = 401;
                else if (request.HttpMethod != "GET" || file == null || !File.Exists(file))
                    response.StatusCode = 404;
                else
                {
                    var body = File.ReadAllBytes(file);
                    response.ContentType = "application/xml";
                    response.OutputStream.Write(body, 0, body.Length);
                }
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery} -> {response.StatusCode}");
                response.Close();
            }
        }
    }
}
