// The example host: runs ASP.NET in-process on this folder and prints the page that a query string asks for.
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;

namespace Example
{
    public class Host : MarshalByRefObject
    {
        // site: the folder that holds Default.aspx, web.config and bin/
        public static Host Create(string site)
        {
            return (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", site);
        }

        public string Get(string query)
        {
            StringWriter writer = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest("Default.aspx", query, writer));
            return writer.ToString();
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string site = Path.GetDirectoryName(Path.GetDirectoryName(typeof(Program).Assembly.Location));
            Console.Write(Host.Create(site).Get(args.Length > 0 ? args[0] : ""));
        }
    }
}
