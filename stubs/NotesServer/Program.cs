// Stand-in for the notes web server that the MiniMap plugin's Comms posts to: not the real server.
// It listens on 127.0.0.1 at the port given on its command line, takes the command from the query
// string and the fields form-encoded in the body, and prints each request it gets. It keeps each
// addnote for its server (sServer) and answers getnotes with that server's notes in the landblock of
// iLandcell; any other command gets a first line with its own name.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;

namespace Vallara.DecalPlugins.NotesServer {
    static class Program {
        static void Main(string[] args) {
            Dictionary<string, List<string[]>> notes = new Dictionary<string, List<string[]>>();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("listening on http://127.0.0.1:" + args[0] + "/");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                string command = context.Request.Url.Query.TrimStart('?');
                NameValueCollection fields;
                using (StreamReader body = new StreamReader(context.Request.InputStream)) {
                    fields = HttpUtility.ParseQueryString(body.ReadToEnd());
                }
                Console.WriteLine(command + " " + string.Join(" ", fields.AllKeys.Select(key => key + "=" + fields[key])));

                string server = fields["sServer"] ?? "";
                if (!notes.ContainsKey(server)) { notes[server] = new List<string[]>(); }
                string answer = command;
                if (command == "addnote") {
                    notes[server].Add(new string[] { fields["iLandcell"], fields["dX"], fields["dY"], fields["dZ"], fields["sType"],
                        Convert.ToBase64String(Encoding.ASCII.GetBytes(fields["sNote"])) });
                } else if (command == "getnotes") {
                    uint landblock = uint.Parse(fields["iLandcell"]) >> 16;
                    answer += "\nnotes:" + string.Join(";", notes[server].Where(note => uint.Parse(note[0]) >> 16 == landblock).Select(note => string.Join(",", note)));
                }

                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
