// Stand-in for the update servers sk5 and sk6 (README): "UpdateServer.exe <port> <folder>" takes
// their requests through the ProxyServer setting. NewVersion answers from the file <folder>/<flag>
// (version, package name, yesterday's version, a line each); an unknown flag gets Code 1. Every
// other GET serves <folder>/<host>/<path>, 404 when absent.
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

static class UpdateServer
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[1]);
        var listener = new HttpListener();
        listener.Prefixes.Add("http://*:" + args[0] + "/");
        listener.Start();
        while (true)
        {
            var context = listener.GetContext();
            var url = context.Request.Url;
            byte[] body = new byte[0];
            if (url.AbsolutePath == "/api/Values/NewVersion")
            {
                string request = Encoding.UTF8.GetString(Convert.FromBase64String(context.Request.QueryString["parm"]));
                string flag = Path.GetFileName(Regex.Match(request, "\"Content\":\"([^\"]*)\"").Groups[1].Value);
                string file = Path.Combine(folder, flag);
                string answer = "{\"Code\":1,\"Data\":null}";
                if (flag != "" && File.Exists(file))
                {
                    using (var json = new MemoryStream())
                    {
                        new DataContractJsonSerializer(typeof(string)).WriteObject(json, File.ReadAllText(file).Replace("\r", "").Trim());
                        answer = "{\"Code\":0,\"Data\":{\"Content\":" + Encoding.UTF8.GetString(json.ToArray()) + "}}";
                    }
                }
                body = Encoding.UTF8.GetBytes(answer);
            }
            else
            {
                string file = Path.Combine(folder, url.Host, Uri.UnescapeDataString(url.AbsolutePath).TrimStart('/'));
                if (File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
            }
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
