/*
 * Runs one FTP control session: it reads command lines from a TCP client, dispatches each to a
 * handler and writes one reply per command back on the same stream. Transfers do not touch the
 * disk: RETR, STOR, STOU and APPE turn the slash-free file name into a numeric key, fetch an HTTP
 * context with PseudoStreamHandler.GetContext, and read or write in-memory streams that
 * StreamCache keeps under the URL's local path and path-and-query. A transfer needs a
 * PassiveListener made earlier by PASV or EPSV. The command handler registers a callback on that
 * listener and replies 150 at once. The callback later writes the 226 or 426 reply to the shared
 * control stream under _controlStreamSyncObj. A static per-name reference count raised by SIZE,
 * plus the _done event, decide when Processed is raised at session end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;
using System.Web;
using Utils;

namespace PseudoStreamHandler
{
    /// <summary>
    /// Carries what a transfer callback needs. Path is the normalized numeric name and Offset is
    /// the REST value current when the command arrived. The transfer operations use Client as the
    /// data connection, and this class never assigns it, so it has to be set before the callback
    /// runs.
    /// </summary>
    public class PassiveListenerContext
    {
        public TcpClient Client = null;

        public long Offset = 0;

        public string Path = string.Empty;

        public PassiveListenerContext(string path, long offset)
        {
            Path = path;
            Offset = offset;
        }
    }

    /// <summary>
    /// Keeps per-session state in instance fields (_controlStream, _currentDirectory,
    /// _validCommands, _done, _clientCount), so an instance is built for one HandleClient call.
    /// Each HandleClient call appends the same six pre-login names to _validCommands again.
    /// </summary>
    public class FtpClient : IDisposable
    {
        #region --- Event Objects ---
        /// <summary>
        /// Raised by ReleaseStream with the pathname, once the session has ended, its pending
        /// transfers have finished and no session still counts that name.
        /// </summary>
        public event EventHandler<FtpEventArgs> Processed;

        /// <summary>
        /// Raised once per command. The entry holds only the uppercased command word, never its
        /// arguments.
        /// </summary>
        public event EventHandler<LogEntry> Logging;
        #endregion

        #region === Static Members ===
        /// <summary>
        /// Creates the reference table and its lock once, for all FtpClient instances in the
        /// process.
        /// </summary>
        static FtpClient()
        {
            _streamRefs = new Dictionary<string, int>();
            _streamRefsSyncObj = new object();
        }

        /// <summary>
        /// Maps a normalized pathname to the number of sessions that currently count it. Entries
        /// are never removed, so a name can stay in the table with a count of zero.
        /// </summary>
        static IDictionary<string, int> _streamRefs;

        /// <summary>
        /// Guards every read and write of _streamRefs, because sessions run on separate threads and
        /// share the static table.
        /// </summary>
        static object _streamRefsSyncObj;
        #endregion

        #region --- Constructor ---
        /// <summary>
        /// Only stores the root. The session stays logged out, because _currentDirectory remains
        /// null until PASS.
        /// </summary>
        public FtpClient(string rootFolder)
        {
            _root = rootFolder;

            _validCommands = new List<string>();
        }
        #endregion

        #region --- Data Members ---


        /// <summary>
        /// Set by Dispose(bool) and checked nowhere else in this class.
        /// </summary>
        bool _disposed = false;

        /// <summary>
        /// Assigned inside HandleClient's using block and read by the transfer callbacks on other
        /// threads, which send their final reply through it.
        /// </summary>
        NetworkStream _controlStream = null;

        /// <summary>
        /// Base directory for CWD and PWD. ChangeWorkingDirectory falls back to it whenever a
        /// target is missing or fails the prefix check.
        /// </summary>
        string _root;

        /// <summary>
        /// Null means not logged in, and CheckUser tests exactly that. PASS sets it to _root.
        /// </summary>
        string _currentDirectory;

        /// <summary>
        /// Recorded by TYPE and echoed in its reply. None of the transfer operations read it.
        /// </summary>
        TransferType _connectionType = TransferType.Ascii;

        FormatControlType _formatControlType = FormatControlType.NonPrint;

        /// <summary>
        /// Set to Passive by PASV and EPSV. Its name appears in the 150 replies.
        /// </summary>
        DataConnectionType _dataConnectionType = DataConnectionType.Active;

        FileStructureType _fileStructureType = FileStructureType.File;

        /// <summary>
        /// Command words that may run before login, because the dispatch loop skips CheckUser for
        /// them.
        /// </summary>
        List<string> _validCommands;

        /// <summary>
        /// Signaled when the session has no pending transfer. Retrieve, Store, Append and
        /// StoreUnique reset it, PassiveListener_Done sets it when the count reaches zero, and
        /// ReleaseStream blocks on it.
        /// </summary>
        ManualResetEvent _done = new ManualResetEvent(false);

        /// <summary>
        /// Number of transfers registered on a listener whose Done event has not yet fired.
        /// </summary>
        int _clientCount = 0;

        /// <summary>
        /// Serializes reply writes, because the command loop and the transfer callbacks write to
        /// the same control stream from different threads.
        /// </summary>
        object _controlStreamSyncObj = new object();
        #endregion

        #region --- Methods ---
        /// <summary>
        /// Returns null once logged in, so the dispatch switch runs. Before login it returns a 530
        /// reply, which is non-null and makes the loop skip the switch for that command.
        /// </summary>
        string CheckUser()
        {
            // PASS sets the current directory: until then only the commands in _validCommands pass.
            return _currentDirectory == null ? "530 Not logged in." : null;
        }

        /// <summary>
        /// Runs the whole session on the calling thread. It ends on QUIT, on an empty read (peer
        /// closed), on a lost connection or on any exception. The finally block then releases the
        /// counted stream, disposes the listener and calls Dispose.
        /// </summary>
        public void HandleClient(TcpClient client)
        {
            // Set the "done" event: no transfer is under way yet.
            _done.Set();

            // Initialize the client state for this client.
            PassiveListener dataListener = null;

            // Initialize the pathname of the counted stream.
            string pathname = String.Empty;

            // Any exception, from parsing or the network, ends the session without a reply. The
            // finally block still runs all cleanup.
            try
            {
                // The using block disposes the network stream when the session ends, but
                // _controlStream keeps the reference for late callbacks.
                using (_controlStream = client.GetStream())
                {
                    // write a connection-established response.
                    lock (_controlStreamSyncObj)
                    {
                        // The greeting goes out before the first read, since the client waits for
                        // 220 before it sends a command.
                        WriteControlStream(_controlStream, "220 Service Ready.");
                    }

                    // build the list of valid commands.
                    _validCommands.AddRange(new [] { "AUTH", "USER", "PASS", "QUIT", "HELP", "NOOP" });

                    // Initialize data stream variables.
                    string controlRequest = String.Empty;
                    // Holds the RNFR argument. Every command other than RNTO clears it below, so
                    // RNTO only sees a name from the command directly before it.
                    string renameFrom = String.Empty;
                    // REST value for the whole session. Every later RETR, STOR, STOU or APPE
                    // receives it, and nothing resets it after a transfer.
                    long offset = 0;

                    // while there's request(s),
                    // process each request and write an appropriate response.
                    while (client != null && client.Connected
                           && !String.IsNullOrEmpty(controlRequest = ReadControlStream(client, _controlStream)))
                    {
                        // Null means the current command has not been answered yet. After the
                        // inner loop it is non-null only when a 221 reply broke out.
                        string controlResponse = null;

                        // One read can hold several commands. For example, "USER a\r\nPASS b\r\n"
                        // yields two entries, and each is handled and answered in order.
                        string[] responses = controlRequest.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);

                        foreach (string response in responses)
                        {
                            // Removes bare CR or LF characters left inside an entry, so they do
                            // not stick to the command word or the arguments.
                            string r = response.Replace("\n", string.Empty);
                            r = r.Replace("\r", string.Empty);

                            // tokenize the request.
                            string[] requestTokens = r.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

                            // parse the command.
                            string controlCmd = requestTokens[0].ToUpperInvariant();

                            // parse the arguments, if any.
                            string arguments = requestTokens.Length > 1 ? r.Substring(requestTokens[0].Length + 1) : null;

                            // treat an empty string as no arguments.
                            if (arguments != null && arguments.Trim().Length == 0)
                            {
                                // A whitespace-only argument becomes null, so handlers see the
                                // same value as for a command sent with no argument.
                                arguments = null;
                            }

                            // check user is logged in.
                            if (!_validCommands.Contains(controlCmd))
                            {
                                // A command outside the pre-login list is checked here. For
                                // example, "RETR 5" before PASS gets 530 and never reaches the
                                // switch.
                                controlResponse = CheckUser();
                            }

                            // check if rename command was issued before valid sequence.
                            if (!String.Equals(controlCmd, "RNTO"))
                            {
                                // A pending rename survives only into an immediately following
                                // RNTO. Any other command cancels it.
                                renameFrom = null;
                            }

                            LogEntry logEntry = new LogEntry { Msg = controlCmd };
                            // The entry is built before dispatch, so commands rejected with 530
                            // are logged too.
                            if (Logging != null)
                            {
                                Logging(this, logEntry);
                            }

                            // process the ftp command.
                            if (controlResponse == null)
                            {
                                // Each case yields one reply string. FEAT's reply spans several
                                // lines. Unknown words fall to the default 502.
                                switch (controlCmd)
                                {
                                    case "USER":
                                        // Any user name is accepted. The name is never stored.
                                        controlResponse = User(arguments);
                                        break;
                                    case "PASS":
                                        // Any password logs the session in and places it at the
                                        // root directory.
                                        controlResponse = Password(arguments);
                                        break;
                                    case "CWD":
                                        controlResponse = ChangeWorkingDirectory(arguments);
                                        break;
                                    case "CDUP":
                                        // Handled as "CWD ..". ChangeWorkingDirectory keeps the
                                        // result inside the root or falls back to the root.
                                        controlResponse = ChangeWorkingDirectory("..");
                                        break;
                                    case "QUIT":
                                        controlResponse = "221 Service closing control connection.";
                                        break;
                                    case "REIN":
                                        // Disposes the data listener so the next PASV makes a
                                        // fresh one. The login, the REST offset and the current
                                        // directory stay as they were.
                                        ClearPassiveListener(ref dataListener);
                                        controlResponse = "220 Service ready for new user.";
                                        break;
                                    case "PORT":
                                        controlResponse = Port(arguments);
                                        break;
                                    case "PASV":
                                        // Creates the listener on first use. Later transfers reuse
                                        // it until REIN or the end of the session.
                                        controlResponse = Passive(client, ref dataListener);
                                        break;
                                    case "TYPE":
                                        // Reads the raw tokens instead of arguments, so "TYPE A N"
                                        // passes "A" as the type and "N" as the format control.
                                        controlResponse = Type(requestTokens[1], requestTokens.Length == 3 ? requestTokens[2] : null);
                                        break;
                                    case "STRU":
                                        controlResponse = Structure(arguments);
                                        break;
                                    case "MODE":
                                        controlResponse = Mode(arguments);
                                        break;
                                    case "RNFR":
                                        renameFrom = arguments;
                                        // Only stores the name and answers 350. The actual work
                                        // waits for RNTO.
                                        controlResponse = "350 Requested file action pending further information.";
                                        break;
                                    case "RNTO":
                                        controlResponse = Rename(renameFrom, arguments);
                                        break;
                                    case "DELE":
                                        controlResponse = Delete(arguments);
                                        break;
                                    case "RMD":
                                        controlResponse = RemoveDir(arguments);
                                        break;
                                    case "MKD":
                                        controlResponse = CreateDir(arguments);
                                        break;
                                    case "PWD":
                                        controlResponse = PrintWorkingDirectory();
                                        break;
                                    case "RETR":
                                        // The name loses all slashes, so "/12" becomes "12", the
                                        // numeric key Retrieve parses. The current REST offset
                                        // goes with it.
                                        controlResponse = Retrieve(NormalizeFilename(arguments), dataListener, offset);
                                        break;
                                    case "STOR":
                                        controlResponse = Store(NormalizeFilename(arguments), dataListener, offset);
                                        break;
                                    case "STOU":
                                        // Uses a fresh GUID string as the name instead of a client
                                        // argument, and shares the STOR path through StoreUnique.
                                        controlResponse = StoreUnique(NormalizeFilename(Guid.NewGuid().ToString()), dataListener, offset);
                                        break;
                                    case "APPE":
                                        controlResponse = Append(NormalizeFilename(arguments), dataListener, offset);
                                        break;
                                    case "LIST":
                                        // LIST without an argument falls back to the current
                                        // directory.
                                        controlResponse = List(arguments ?? _currentDirectory);
                                        break;
                                    case "SYST":
                                        controlResponse = "215 UNIX Type: L8.";
                                        break;
                                    case "NOOP":
                                        controlResponse = "200 OK.";
                                        break;
                                    //not implemented features:
                                    case "ACCT":
                                    case "ALLO":
                                        controlResponse = "200 OK.";
                                        break;
                                    case "NLST":
                                    case "SITE":
                                    case "STAT":
                                    case "HELP":
                                    case "SMNT":
                                        controlResponse = "502 Command not implemented.";
                                        break;
                                    case "REST":
                                        // Parses the argument into the session offset through the
                                        // ref parameter. An unparsable argument leaves the offset
                                        // unchanged.
                                        controlResponse = UpdateOffset(arguments, ref offset);
                                        break;
                                    case "ABOR":
                                        // Only replies 226. No listener or transfer is touched.
                                        controlResponse = CloseDataStream();
                                        break;
                                    case "AUTH":
                                        controlResponse = Auth(arguments);
                                        break;
                                    case "FEAT":
                                        controlResponse = FeatureList();
                                        break;
                                    case "OPTS":
                                        controlResponse = Options(arguments);
                                        break;
                                    case "MDTM":
                                        controlResponse = FileModificationTime(arguments);
                                        break;
                                    case "SIZE":
                                        // the session counts one stream, the last one asked for.
                                        if (pathname != NormalizeFilename(arguments))
                                        {
                                            // Moves this session's single count from the previous
                                            // name to the new one. For example, SIZE 7 then SIZE 9
                                            // leaves "7" one lower and "9" one higher, and a
                                            // repeated SIZE 9 changes nothing.
                                            UnCountStream(pathname);
                                            CountStream(pathname = NormalizeFilename(arguments));
                                        }
                                        // The size reply is sent whether or not the count changed
                                        // above.
                                        controlResponse = FileSize(NormalizeFilename(arguments));
                                        break;
                                    case "EPRT":
                                        controlResponse = EPort(arguments);
                                        break;
                                    case "EPSV":
                                        controlResponse = EPassive(client, ref dataListener);
                                        break;
                                    default:
                                        controlResponse = "502 Command not implemented.";
                                        break;
                                }
                            }

                            // The lock is needed because a transfer callback may write its 226 or
                            // 426 reply at the same moment.
                            lock (_controlStreamSyncObj)
                            {
                                // write the response.
                                WriteControlStream(_controlStream, controlResponse);
                            }

                            // if disconnect command, break.
                            if (controlResponse.StartsWith("221"))
                            {
                                // Only a 221 reply (QUIT) stops the inner loop early. It leaves
                                // controlResponse non-null so the outer loop stops too.
                                break;
                            }
                            else
                            {
                                // Resets the marker so the next command in the same read starts
                                // from null. Without this, the next command would skip the switch
                                // and send the previous reply again.
                                controlResponse = null;
                            }
                        }

                        // a disconnect command ends the session too.
                        if (controlResponse != null)
                        {
                            // Ends the read loop after QUIT, even though the connection may still
                            // be open.
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // if an exception occurred, do not send a response.
            }
            finally
            {
                // close the data stream, if it's open.
                UnCountStream(NormalizeFilename(pathname));
                // Runs after UnCountStream, so this session's own count cannot stop the event. It
                // blocks until pending transfers are done. When SIZE never ran, pathname is empty
                // and both calls do nothing.
                ReleaseStream(NormalizeFilename(pathname));

                // close the data listener socket, if it's open.
                ClearPassiveListener(ref dataListener);

                // dispose the client.
                Dispose();
            }
        }

        /// <summary>
        /// Validates whether requested absolute path is below the designated sandbox root.
        /// </summary>
        /// <param name="path">Absolute path to validate.</param>
        /// <returns>Boolean indicating validity.</returns>
        bool IsPathValid(string path)
        {
            // A plain string-prefix test against _root. For example, with root "C:\ftp",
            // "C:\ftp\sub" passes and "D:\x" fails.
            return path.StartsWith(_root);
        }

        /// <summary>
        /// Safely handles and normalizes file and directory data.
        /// </summary>
        string NormalizeFilename(string path)
        {
            // Removes every forward slash and backslash, so "a/b\c" becomes "abc". Names turn into
            // flat keys, which the numeric parsing and the reference table expect.
            return path
                    .Replace("/", string.Empty)
                    .Replace("\\", string.Empty);
        }

        /// <summary>
        /// Counts the stream.
        /// </summary>
        /// <param name="pathname">The pathname.</param>
        void CountStream(string pathname)
        {
            // Empty names are ignored. A name's first count adds an entry at 1, and later counts
            // add one each.
            if (!string.IsNullOrEmpty(pathname))
            {
                lock (_streamRefsSyncObj)
                {
                    if (_streamRefs.ContainsKey(pathname))
                    {
                        _streamRefs[pathname] += 1;
                    }
                    else
                    {
                        _streamRefs.Add(pathname, 1);
                    }
                }
            }
        }

        /// <summary>
        /// Uncounts the stream.
        /// </summary>
        /// <param name="pathname">The pathname.</param>
        void UnCountStream(string pathname)
        {
            // Names that are not in the table are ignored. Existing entries drop by one.
            if (!string.IsNullOrEmpty(pathname))
            {
                lock (_streamRefsSyncObj)
                {
                    if (_streamRefs.ContainsKey(pathname))
                    {
                        _streamRefs[pathname] -= 1;
                    }
                }
            }
        }

        /// <summary>
        /// Releases the stream.
        /// </summary>
        /// <param name="pathname">The pathname.</param>
        void ReleaseStream(string pathname)
        {
            // An empty name does nothing, without waiting and without raising the event.
            if (!string.IsNullOrEmpty(pathname))
            {
                // Blocks the session thread until _done is set, that is, until every transfer this
                // session started has fired its listener's Done event.
                _done.WaitOne();

                lock (_streamRefsSyncObj)
                {
                    // Another session still counts this name, so the event is left for the last
                    // session that releases it.
                    if (_streamRefs.ContainsKey(pathname) && _streamRefs[pathname] > 0)
                    {
                        return;
                    }
                }

                // Raised with no lock held, after the wait, with the same normalized name that was
                // counted.
                if (Processed != null)
                {
                    Processed(this, new FtpEventArgs(pathname));
                }
            }
        }

        /// <summary>
        /// Closes the data listener socket.
        /// </summary>
        /// <param name="listener">The listener.</param>
        void ClearPassiveListener(ref PassiveListener listener)
        {
            // Disposes the listener and nulls the caller's variable through the ref, so a later
            // PASV or EPSV builds a new one.
            if (listener != null)
            {
                listener.Dispose();
                listener = null;
            }
        }

        string FeatureList()
        {
            StringBuilder result = new StringBuilder();

            result.AppendLine("211- Extensions supported:\r\n SIZE \r\n REST STREAM\r\n211 End.");

            return result.ToString();
        }

        /// <summary>
        /// Any OPTS argument, including none, gets 200.
        /// </summary>
        string Options(string arguments)
        {
            return "200 Looks good to me...";
        }

        /// <summary>
        /// Compares the argument with "TLS" exactly and case-sensitively. This method only returns
        /// the reply and does nothing to the control stream.
        /// </summary>
        string Auth(string authMode)
        {
            if (authMode == "TLS")
                return "234 Enabling TLS Connection.";
            else
                return "504 Unrecognized AUTH mode.";
        }

        string User(string username)
        {
            return "331 Username ok, need password.";
        }

        string Password(string password)
        {
            _currentDirectory = _root;
            return "230 User logged in.";
        }

        /// <summary>
        /// Resolves "/" to the root, a leading-slash path against the root and any other path
        /// against the current directory, with slashes turned into backslashes.
        /// DirectoryInfo.FullName collapses "..". For example, with cwd "C:\ftp\a", ".." resolves
        /// to "C:\ftp" and passes the prefix test. A missing directory or a failed prefix test
        /// resets to the root. The reply is 250 whenever the method returns.
        /// </summary>
        string ChangeWorkingDirectory(string pathname)
        {
            if (pathname == "/")
            {
                _currentDirectory = _root;
            }
            else
            {
                string cwd;

                if (pathname.StartsWith("/"))
                {
                    pathname = pathname.Substring(1).Replace('/', '\\');
                    cwd = Path.Combine(_root, pathname);
                }
                else
                {
                    pathname = pathname.Replace('/', '\\');
                    cwd = Path.Combine(_currentDirectory, pathname);
                }

                if (Directory.Exists(cwd))
                {
                    _currentDirectory = new DirectoryInfo(cwd).FullName;

                    if (!IsPathValid(_currentDirectory))
                        _currentDirectory = _root;
                }
                else
                {
                    _currentDirectory = _root;
                }
            }
            return "250 Changed to new directory.";
        }

        /// <summary>
        /// Active mode is not offered. Clients must use PASV or EPSV, the only commands that create
        /// the listener the transfers need.
        /// </summary>
        string Port(string hostPort)
        {
            return "502 Command not implemented.";
        }

        string EPort(string hostPort)
        {
            return "502 Command not implemented.";
        }

        /// <summary>
        /// Encodes the listener's IPv4 bytes and its port as two big-endian bytes. For port 50000
        /// (0xC350), the Int16 cast wraps to -15536 but keeps the bits. GetBytes on a little-endian
        /// machine gives 0x50,0xC3, the reversal gives 195,80, and 195*256+80 = 50000.
        /// </summary>
        string Passive(TcpClient client, ref PassiveListener listener)
        {
            _dataConnectionType = DataConnectionType.Passive;

            // creates the listener if there is none yet.
            if (listener == null)
            {
                // instantiates a new listener.
                listener = new PassiveListener(client);
                // Subscribes only when the listener is created, so each listener calls
                // PassiveListener_Done through one handler.
                listener.Done += PassiveListener_Done;
            }

            // taps into the local network interface.
            IPEndPoint localEndPoint = listener.IPEndPoint;

            // format into quadruplets (each between 0 and 255) separated by commas.
            Byte[] addr = localEndPoint.Address.GetAddressBytes();

            // get octet pairs of listener's port number.
            Int16 port = (Int16)localEndPoint.Port;

            // format into pairs of octets (a 16 bit number)
            Byte[] portBytes = BitConverter.GetBytes(port);

            // check if little endian storage is being used on the localmachine
            if (BitConverter.IsLittleEndian)
                Array.Reverse(portBytes);

            // return the connection parameters in the format "a,b,c,d,v,w"
            // as per http://www.faqs.org/rfcs/rfc959.html (p.40).
            return String.Format("227 Entering Passive Mode ({0},{1},{2},{3},{4},{5}).",
                                 addr[0], addr[1], addr[2], addr[3],
                                 portBytes[0], portBytes[1]);

        }

        /// <summary>
        /// Sends only the port, in decimal, with empty address fields. For port 50000 the reply
        /// reads "(|||50000|)".
        /// </summary>
        string EPassive(TcpClient client, ref PassiveListener listener)
        {
            _dataConnectionType = DataConnectionType.Passive;

            // creates the listener if there is none yet.
            if (listener == null)
            {
                // instantiates a new listener.
                listener = new PassiveListener(client);
                listener.Done += PassiveListener_Done;
            }

            return String.Format("229 Entering Extended Passive Mode (|||{0}|).", listener.IPEndPoint.Port);
        }

        /// <summary>
        /// Accepts A or I, plus an optional N format control. Anything else returns 504 before
        /// later checks run. The reply prints the enum name, for example "200 Type set to Image.".
        /// </summary>
        string Type(string typeCode, string formatControl)
        {
            switch (typeCode.ToUpperInvariant())
            {
                case "A":
                    _connectionType = TransferType.Ascii;
                    break;
                case "I":
                    _connectionType = TransferType.Image;
                    break;
                default:
                    return "504 Command not implemented for that parameter.";
            }

            if (!String.IsNullOrEmpty(formatControl))
            {
                switch (formatControl.ToUpperInvariant())
                {
                    case "N":
                        _formatControlType = FormatControlType.NonPrint;
                        break;
                    default:
                        return "504 Command not implemented for that parameter.";
                }
            }

            return String.Format("200 Type set to {0}.", _connectionType);
        }

        string Delete(string pathname)
        {
            return "502 Command not implemented.";
        }

        string RemoveDir(string pathname)
        {
            return "502 Command not implemented.";
        }

        string CreateDir(string pathname)
        {
            return "502 Command not implemented.";
        }

        string FileModificationTime(string pathname)
        {
            return "502 Command not implemented.";
        }

        /// <summary>
        /// Replies with success without touching any listener or transfer in progress.
        /// </summary>
        string CloseDataStream()
        {
            return "226 Closing data connection, file transfer successful.";
        }

        /// <summary>
        /// Convert.ToInt64 returns 0 for a null string, so a bare REST resets the offset to 0. A
        /// non-numeric value throws and is caught, giving 502 with the offset unchanged. For
        /// example, "REST 1024" stores 1024 and echoes it.
        /// </summary>
        string UpdateOffset(string poss, ref long offset)
        {
            try
            {
                offset = Convert.ToInt64(poss);
            }
            catch
            {
                return "502 Command not implemented.";
            }

            return String.Format("350 Rest supported. Restarting at {0}.", poss);
        }

        /// <summary>
        /// A numeric name such as "42" selects GetContext(42). Its local path, with backslashes,
        /// picks the cache entry, and its path-and-query picks the stream whose Length is reported.
        /// A non-numeric name, an unknown context or a missing stream gives 550.
        /// </summary>
        string FileSize(string pathname)
        {
            long key;
            IHttpContext context = long.TryParse(pathname, out key) ? PseudoStreamHandler.GetContext(key) : null;
            if (context != null)
            {
                string path = context.URL.LocalPath.Replace("/", "\\");

                StreamData streams;
                long size;

                lock (StreamCache.SyncObject)
                {
                    streams = StreamCache.Instance[path];

                    if (streams != null && streams[context.URL.PathAndQuery] != null)
                    {
                        size = streams[context.URL.PathAndQuery].Length;
                        return string.Format("213 {0}.", size);
                    }
                }
            }
            return "550 File Not Found.";
        }
        
        /// <summary>
        /// Checks under the cache lock that the stream exists before committing to the transfer. A
        /// missing listener, that is, no PASV or EPSV yet, or an unknown key gives 450 and changes
        /// no state.
        /// </summary>
        string Retrieve(string pathname, PassiveListener listener, long offset)
        {
            long key;
            IHttpContext context = long.TryParse(pathname, out key) ? PseudoStreamHandler.GetContext(key) : null;
            if (context != null && listener != null)
            {
                string path = context.URL.LocalPath.Replace("/", "\\");

                StreamData streams;

                lock (StreamCache.SyncObject)
                {
                    streams = StreamCache.Instance[path];

                    if (streams == null || streams[context.URL.PathAndQuery] == null)
                    {
                        return "550 File Not Found.";
                    }
                }

                // Marks a transfer pending before the callback is registered, so ReleaseStream at
                // session end waits for PassiveListener_Done to bring the count back to zero.
                _done.Reset();
                Interlocked.Increment(ref _clientCount);

                // retrieves the data from the desired source.
                listener.SetupOperationCallback(RetrieveOperation, new PassiveListenerContext(pathname, offset));

                // Only announces the transfer. The final 226 or 426 comes from RetrieveOperation
                // on the listener's thread.
                return String.Format("150 Opening {0} mode data transfer for RETR.", _dataConnectionType);
            }

            return "450 Requested file action not taken.";
        }

        /// <summary>
        /// Unlike Retrieve, no cache lookup happens here. StoreOperation creates the entries when
        /// needed, so any non-empty name with a listener gets 150.
        /// </summary>
        string Store(string pathname, PassiveListener listener, long offset)
        {
            if (!string.IsNullOrEmpty(pathname) && listener != null)
            {
                _done.Reset();
                Interlocked.Increment(ref _clientCount);

                // stores the data at the desired destination.
                listener.SetupOperationCallback(StoreOperation, new PassiveListenerContext(pathname, offset));
                
                return String.Format("150 Opening {0} mode data transfer for STOR.", _dataConnectionType);
            }

            return "450 Requested file action not taken.";
        }

        /// <summary>
        /// Same bookkeeping as Store, but AppendOperation writes each chunk at the current end of
        /// the stream and ignores the REST offset.
        /// </summary>
        string Append(string pathname, PassiveListener listener, long offset)
        {
            if (!string.IsNullOrEmpty(pathname) && listener != null)
            {
                _done.Reset();
                Interlocked.Increment(ref _clientCount);

                // appends the data to the desired destination.
                listener.SetupOperationCallback(AppendOperation, new PassiveListenerContext(pathname, offset));

                return String.Format("150 Opening {0} mode data transfer for APPE.", _dataConnectionType);
            }

            return "450 Requested file action not taken.";
        }

        /// <summary>
        /// Uses StoreOperation, the same callback as STOR, with the GUID name chosen by the
        /// dispatch loop.
        /// </summary>
        string StoreUnique(string pathname, PassiveListener listener, long offset)
        {
            if (!string.IsNullOrEmpty(pathname) && listener != null)
            {
                _done.Reset();
                Interlocked.Increment(ref _clientCount);

                // stores unique data at the desired destination.
                listener.SetupOperationCallback(StoreOperation, new PassiveListenerContext(pathname, offset));

                return String.Format("150 Opening {0} mode data transfer for STOU.", _dataConnectionType);
            }

            return "450 Requested file action not taken.";
        }

        /// <summary>
        /// Removes the root text and flips backslashes. With root "C:\ftp", cwd "C:\ftp\a\b" prints
        /// "/a/b", and the root itself leaves an empty string, which becomes "/". Before login
        /// _currentDirectory is null, but CheckUser stops PWD earlier.
        /// </summary>
        string PrintWorkingDirectory()
        {
            string formattedWorkingDirectory = 
                _currentDirectory.Replace(_root, string.Empty).Replace('\\', '/');

            if (formattedWorkingDirectory.Length == 0)
            {
                formattedWorkingDirectory = "/";
            }

            return String.Format("257 \"{0}\" is current directory.", formattedWorkingDirectory);
        }

        string List(string pathname)
        {
            return "502 Command not implemented.";
        }

        /// <summary>
        /// Only F is accepted. R and P get 504, and any other value, including null, falls to the
        /// default case and gets 501.
        /// </summary>
        string Structure(string structure)
        {
            switch (structure)
            {
                case "F":
                    _fileStructureType = FileStructureType.File;
                    break;
                case "R":
                case "P":
                    return string.Format("504 STRU not implemented for \"{0}\".", structure);
                default:
                    return string.Format("501 Parameter {0} not recognized.", structure);
            }

            return "200 Command OK.";
        }

        /// <summary>
        /// Only stream mode S is accepted, in any letter case.
        /// </summary>
        string Mode(string mode)
        {
            if (mode.ToUpperInvariant() == "S")
                return "200 OK";
            else
                return "504 Command not implemented for that parameter.";
        }

        string Rename(string renameFrom, string renameTo)
        {
            return "502 Command not implemented.";
        }

        /// <summary>
        /// Runs as the listener callback. It sends the cached stream from context.Offset on,
        /// seeking and reading under the stream's own lock on each pass, because other sessions may
        /// share that stream. It stops when the position reaches the current length or the data
        /// client disconnects. The finally block always sends a reply, and a missing stream returns
        /// early with the default 450.
        /// </summary>
        void RetrieveOperation(PassiveListenerContext context)
        {
            // Initialize the response to be "Request action not taken."
            IHttpContext httpContext = null;
            // Bytes sent so far. Each read starts at context.Offset plus this value.
            long offset = 0;
            MemoryStream memoryStreamToUse = null;
            string responseMessage = "450 Requested file action not taken.";

            try 
            {
                httpContext = PseudoStreamHandler.GetContext(long.Parse(context.Path));
                string path = httpContext.URL.LocalPath.Replace("/", "\\");

                // Open the local file requested by the client.
                StreamData streams;
                lock (StreamCache.SyncObject)
                {
                    streams = StreamCache.Instance[path];
                    
                    if (streams == null || (memoryStreamToUse = streams[httpContext.URL.PathAndQuery]) == null)
                    {
                        return;
                    }
                }
 
                // make room to receive incoming data bytes.
                Byte[] data = new Byte[context.Client.SendBufferSize];
                int currentByteCount = 0;

                using (NetworkStream output = context.Client.GetStream())
                {
                    while (context.Client.Connected)
                    {
                        // while there's data to read,
                        // read it and write to the destination.

                        lock (memoryStreamToUse)
                        {
                            // Compares against the live Length on each pass. For example, with
                            // offset 1000, length 5000 and a 2048-byte buffer, reads start at 1000
                            // and 3048 (1952 bytes), then 5000 is not below 5000, so the loop
                            // ends.
                            if (context.Offset + offset < memoryStreamToUse.Length)
                            {
                                // Seeks on every pass because the shared stream's position may
                                // have been moved by another thread since the last read.
                                memoryStreamToUse.Seek(context.Offset + offset, SeekOrigin.Begin);
                                currentByteCount = memoryStreamToUse.Read(data, 0, data.Length);
                            }
                            else
                            {
                                break;
                            }
                        }

                        if (currentByteCount > 0)
                        {
                            output.Write(data, 0, currentByteCount);
                            output.Flush();
                        }

                        offset += currentByteCount;

                        // A fresh buffer per pass, sized from the client's current send buffer
                        // size.
                        data = new byte[context.Client.SendBufferSize];
                    }
                }

                // confirm closing of connection.
                responseMessage = "226 Closing data connection, file transfer successful.";
            }
            catch (System.Exception)
            {
                // retrieve failed. 
                responseMessage = "426 Connection closed; transfer aborted.";
            }
            finally
            {
                memoryStreamToUse = null;

                // Writes under the control lock, since the session thread may be replying to
                // another command.
                lock (_controlStreamSyncObj)
                {
                    // write the response.
                    WriteControlStream(_controlStream, responseMessage);
                }
            }
        }

        /// <summary>
        /// Runs as the listener callback. Under the cache lock it finds or creates the stream for
        /// this context, then writes each received chunk at context.Offset plus the bytes written
        /// so far. Existing bytes there are overwritten and the stream grows past its end. For
        /// example, REST 100 followed by 50 bytes fills positions 100 to 149. The loop ends when
        /// Read returns 0, once the peer has closed.
        /// </summary>
        void StoreOperation(PassiveListenerContext context)
        {
            // Initialize the response to be "Request action not taken."
            IHttpContext httpContext = null;
            long offset = 0;
            MemoryStream memoryStreamToUse = null;
            string responseMessage = "450 Requested file action not taken.";            

            try
            {
                httpContext = PseudoStreamHandler.GetContext(long.Parse(context.Path));
                string path = httpContext.URL.LocalPath.Replace("/", "\\");

                // Open / Create the local file requested by the client.
                lock (StreamCache.SyncObject)
                {
                    StreamData streams = StreamCache.Instance[path];

                    // No entry for this local path exists, so both the path entry and the
                    // path-and-query stream are created.
                    if (streams == null)
                    {
                        StreamData stream = StreamCache.Instance.Add(path);
                        memoryStreamToUse = stream.Add(httpContext.URL.PathAndQuery);
                    }
                    else if ((memoryStreamToUse = streams[httpContext.URL.PathAndQuery]) == null)
                    {
                        // The path exists but not this path-and-query, so only the inner stream is
                        // added.
                        memoryStreamToUse = streams.Add(httpContext.URL.PathAndQuery);
                    }
                }

                // make room to receive incoming data bytes.
                Byte[] data = new Byte[context.Client.ReceiveBufferSize];
                int currentByteCount = 0;

                using (NetworkStream input = context.Client.GetStream())
                {
                    // while there's data to receive,
                    // read it from the client and write to the destination.
                    while ((currentByteCount = input.Read(data, 0, data.Length)) > 0)
                    {
                        lock (memoryStreamToUse)
                        {
                            // Seeks on every chunk while holding the stream lock, because readers
                            // and other writers move the shared position.
                            memoryStreamToUse.Seek(context.Offset + offset, SeekOrigin.Begin);
                            memoryStreamToUse.Write(data, 0, currentByteCount);
                            memoryStreamToUse.Flush();
                        }

                        offset += currentByteCount;

                        data = new byte[context.Client.ReceiveBufferSize];
                    }
                }
                
                // confirm closing of connection.
                responseMessage = "226 Closing data connection, file transfer successful.";
            }
            catch (System.Exception)
            {
                // store failed. 
                responseMessage = "426 Connection closed; transfer aborted.";
            }
            finally
            {
                // Flush errors are swallowed so the reply below is still sent.
                if (memoryStreamToUse != null)
                {
                    try { memoryStreamToUse.Flush(); }
                    catch { /* Ignored */ }
                }

                lock (_controlStreamSyncObj)
                {
                    // write the response.
                    WriteControlStream(_controlStream, responseMessage);                    
                }
            }
        }

        /// <summary>
        /// Runs as the listener callback. It finds or creates the cached stream the same way
        /// StoreOperation does, but each chunk is written at the stream's Length at that moment,
        /// and context.Offset is ignored. The loop stops on a zero-byte read or on disconnect.
        /// </summary>
        void AppendOperation(PassiveListenerContext context)
        {
            // Initialize the response to be "Request action not taken."
            IHttpContext httpContext = null;
            long offset = 0;
            MemoryStream memoryStreamToUse = null;
            string responseMessage = "450 Requested file action not taken.";

            try
            {
                httpContext = PseudoStreamHandler.GetContext(long.Parse(context.Path));
                string path = httpContext.URL.LocalPath.Replace("/", "\\");

                // Open / Create the local file requested by the client.
                lock (StreamCache.SyncObject)
                {
                    StreamData streams = StreamCache.Instance[path];

                    if (streams == null)
                    {
                        StreamData stream = StreamCache.Instance.Add(path);
                        memoryStreamToUse = stream.Add(httpContext.URL.PathAndQuery);
                    }
                    else if ((memoryStreamToUse = streams[httpContext.URL.PathAndQuery]) == null)
                    {
                        memoryStreamToUse = streams.Add(httpContext.URL.PathAndQuery);
                    }
                }

                // make room to receive incoming data bytes.
                Byte[] data = new Byte[context.Client.ReceiveBufferSize];
                int currentByteCount = 0;

                using (NetworkStream input = context.Client.GetStream())
                {
                    // while there's data to receive,
                    // read it from the client and write to the destination.
                    while (context.Client.Connected && (currentByteCount = input.Read(data, 0, data.Length)) > 0)
                    {
                        // client sends 0 bytes as disconnect notifier.

                        lock (memoryStreamToUse)
                        {
                            // Taking the Length under the stream lock means concurrent writers add
                            // whole chunks after each other instead of writing over one another.
                            memoryStreamToUse.Seek(memoryStreamToUse.Length, SeekOrigin.Begin);
                            memoryStreamToUse.Write(data, 0, currentByteCount);
                            memoryStreamToUse.Flush();
                        }

                        offset += currentByteCount;

                        data = new byte[context.Client.ReceiveBufferSize];
                    }
                }

                // confirm closing of connection.
                responseMessage = "226 Closing data connection, file transfer successful.";
            }
            catch (System.Exception)
            {
                // store failed. 
                responseMessage = "426 Connection closed; transfer aborted.";                
            }
            finally
            {
                // As in StoreOperation, a failed flush must not stop the final reply.
                if (memoryStreamToUse != null)
                {
                    try { memoryStreamToUse.Flush(); }
                    catch { /* Ignored */ }
                }

                lock (_controlStreamSyncObj)
                {
                    // write the response.
                    WriteControlStream(_controlStream, responseMessage);
                }
            }
        }

        /// <summary>
        /// Writes one Unix-style listing line per entry through an ASCII writer, with directories
        /// before files. Entries older than 180 days show the year, for example "Jan 05  2020", and
        /// newer ones show the time, for example "Jan 05 14:30". The writer is flushed after each
        /// line and not disposed, so dataStream stays open.
        /// </summary>
        string ListOperation(NetworkStream dataStream, string pathname)
        {
            StreamWriter directoryWriter = new StreamWriter(dataStream, Encoding.ASCII);

            // write all the directories first.
            IEnumerable<string> directories = Directory.GetDirectories(pathname);

            foreach (string d in directories)
            {
                DirectoryInfo di = new DirectoryInfo(d);

                // translate the modified date
                string modified = 
                    (di.LastWriteTime < (DateTime.Now - TimeSpan.FromDays(180)))
                        ? di.LastWriteTime.ToString("MMM dd  yyyy")
                        : di.LastWriteTime.ToString("MMM dd HH:mm");

                // merge the info.
                string content = String.Format("drwxr-xr-x    2 2003     2003     {0,8} {1} {2}.",
                                               "4096", modified, di.Name);

                // writes to the client.
                directoryWriter.WriteLine(content);
                directoryWriter.Flush();
            }

            // write all the files second.
            IEnumerable<string> files = Directory.GetFiles(pathname);

            foreach(string f in files)
            {
                FileInfo fi = new FileInfo(f);

                // translate the modified date.
                string modified =
                    (fi.LastWriteTime < (DateTime.Now - TimeSpan.FromDays(180)))
                        ? fi.LastWriteTime.ToString("MMM dd  yyyy")
                        : fi.LastWriteTime.ToString("MMM dd HH:mm");

                // merge the info.
                string content = String.Format("-rw-r--r--    2 2003     2003     {0,8} {1} {2}.",
                                               fi.Length, modified, fi.Name);

                // writes to the client.
                directoryWriter.WriteLine(content);
                directoryWriter.Flush();
            }

            return "226 Transfer complete.";
        }

        /// <summary>
        /// The first Read blocks for data, then reading continues while more bytes are already
        /// waiting, and the pieces are joined as ASCII. When the peer closes, Read returns 0 and
        /// the empty result ends HandleClient's loop. Exceptions reach HandleClient's catch.
        /// </summary>
        string ReadControlStream(TcpClient client, NetworkStream input)
        {
            // Buffers the request.
            Byte[] data = new Byte[client.ReceiveBufferSize];

            StringBuilder request = new StringBuilder();

            int currentByteCount = 0;

            // Tries to read until it exhausts its data source.
            try
            {
                do
                {
                    currentByteCount = input.Read(data, 0, data.Length);

                    // Composes the request.
                    request.Append(Encoding.ASCII.GetString(data, 0, currentByteCount));

                } while (input.DataAvailable);
            }
            catch (Exception)
            {
                throw;
            }

            return request.ToString();
        }

        /// <summary>
        /// Adds the CRLF terminator to each reply. A null stream is skipped, and write exceptions
        /// are swallowed so callbacks and cleanup do not throw.
        /// </summary>
        void WriteControlStream(NetworkStream output, string payload)
        {
            // Encodes the response.
            try   
            {    
                if (output != null) 
                { 
                    // Writes the response.
                    Byte[] data = Encoding.ASCII.GetBytes(payload + "\r\n");
                    output.Write(data, 0, data.Length);
                    output.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
        
        /// <summary>
        /// Decrements the pending count when a listener reports a finished transfer. Reaching zero
        /// sets _done, which frees ReleaseStream.
        /// </summary>
        private void PassiveListener_Done(object sender, EventArgs e)
        {
            Interlocked.Decrement(ref _clientCount);

            if (_clientCount == 0)
            {
                _done.Set();
            }
        }

        #endregion

        #region IDisposable Members
        /// <summary>
        /// Called from HandleClient's finally block when the session ends.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only sets _disposed. Nothing in the disposing branch releases resources.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                }
            }
            _disposed = true;
        }
        #endregion
    }
}
