using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using Utils.UAParser;

namespace Utils
{
    public interface IHandler
    {
        string Name { get; }
        void SetEnvironment(IHandlerEnvironment env);
        bool IsSupported(IHttpContext context);
        void Process(IHttpContext context);
    }

    public interface IHandlerEnvironment
    {
        string Directory { get; } // the media folder
    }

    public interface IHttpContext
    {
        Uri URL { get; }
        NameValueCollection RequestHeaders { get; }
        NameValueCollection ResponseHeaders { get; }
        int StatusCode { get; set; }
        Stream OutStream { get; set; } // sent from its position, through Range.Right where Content-Range is set
        Range Range { get; }
        ClientInfo BrowserCapabilities { get; }
        int GetUniqueKeyPerRequest { get; }
        int GetUniqueKeyPerPath { get; }
        event EventHandler<HandlerEventArgs> Closed; // the response has ended or the browser has gone

        void OnLogging(EventLogEntryType type, string message);
        void OnProcessed(); // status, headers and OutStream are set: send them
        void SetHandlerContext(object handlerContext); // handed back in Closed
    }

    public class Range
    {
        public long Left = 0;
        public long Right = 0;
    }

    public class HandlerEventArgs : EventArgs
    {
        public object HandlerContext = null;
        public HandlerEventArgs(object handlerContext) { HandlerContext = handlerContext; }
    }

    public enum HttpStatus
    {
        OK = 200,
        NotFound = 404,
        Error = 500
    }
}
