using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using Utils;

namespace Host
{
    // mono Host.exe <media folder> <port> <handler name>...
    public static class Program
    {
        /// <summary>
        /// Handler names on the command line must equal one of these type names; an unknown name
        /// makes First throw.
        /// </summary>
        private static readonly Type[] _handlerTypes =
        {
            typeof(Mp4Handler.Mp4StreamHandler),
            typeof(PseudoStreamHandler.PseudoStreamHandler),
            typeof(PseudoStreamHandler2.PseudoStreamHandler2),
            typeof(WbemStreamHandler.WbemStreamHandler)
        };

        private class HandlerEnvironment : IHandlerEnvironment
        {
            public string Directory { get; set; }
        }

        public static void Main(string[] args)
        {
            HandlerEnvironment env = new HandlerEnvironment { Directory = args[0] };
            // The order of the names sets their priority below, and at least one name is required.
            List<IHandler> handlers = args.Skip(2).Select(name => (IHandler)Activator.CreateInstance(_handlerTypes.First(type => type.Name == name))).ToList();
            handlers.ForEach(handler => handler.SetEnvironment(env));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://+:" + args[1] + "/");
            listener.Start();
            Console.WriteLine("Listening on port {0}", args[1]);
            while (true)
            {
                HttpContext context = new HttpContext(listener.GetContext());
                new Thread(() =>
                {
                    // The first handler that accepts wins; otherwise the first named one answers
                    // anyway.
                    IHandler handler = handlers.FirstOrDefault(h => h.IsSupported(context)) ?? handlers[0];
                    handler.Process(context);
                    context.Send();
                }).Start();
            }
        }
    }
}
