/*
 * Sends commands to a local broker service over a named pipe, in two patterns. Control opens a
 * fresh pipe for each command and runs the exchange on a background thread. It waits at most
 * CONTROL_TIMEOUT and skips interleaved event messages until the real reply arrives. Available,
 * Require and Try build on Control and differ only in how a failure surfaces: false, an exception,
 * or a logged false. RunTunnel instead keeps one pipe open after START_TUNNEL and forwards events
 * to a callback until a terminal state is reached or the pipe closes.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using it.dratefen.vpnbox.api;
using it.dratefen.vpnbox.ipc;
using vpn_center_client.Properties;

namespace vpn_center_client
{
    internal static class Broker
    {
        /// <summary>
        /// Bounds pipe.Connect in both Control and RunTunnel; inside Control's 8000 ms it leaves at
        /// least 3000 ms for the write and the reply.
        /// </summary>
        private const int CONNECT_TIMEOUT = 5000;

        // Tetto del tempo di comando, Connect compreso.
        private const int CONTROL_TIMEOUT = 8000;

        /// <summary>
        /// Any exception, including a timeout or a protocol mismatch raised by Control, becomes
        /// false, so this probe can take up to CONTROL_TIMEOUT to answer.
        /// </summary>
        public static bool Available
        {
            get
            {
                try
                {
                    IpcMessage response = Control(IpcMessage.Request("HELLO"));
                    return response != null && response.Ok;
                }
                catch
                {
                    return false;
                }
            }
        }

        // Pipe per singolo comando: apre, parla, chiude.
        public static IpcMessage Control(IpcMessage request)
        {
            request.Id = Guid.NewGuid().ToString("N");
            NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".", "DRATEFEN_VPN_BROKER_V1", PipeDirection.InOut, PipeOptions.Asynchronous);

            IpcMessage response = null;
            Exception failure = null;

            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                // Connect, Write and Read block, so they run on a background thread the caller can
                // abandon; results return through the captured response and failure, which are set
                // before done is signalled.
                new Thread(() =>
                {
                    try
                    {
                        pipe.Connect(CONNECT_TIMEOUT);

                        using (IpcChannel channel = new IpcChannel(pipe))
                        {
                            ConnectionTrace.Detail("IPC: comando {0} su slot {1}", request.Command, request.Slot ?? "-");
                            channel.Write(request);

                            // Le risposte possono essere frammezzate dagli eventi del tunnel.
                            IpcMessage message;
                            do
                            {
                                message = channel.Read();
                                // A null read means the service closed the pipe before replying;
                                // it becomes the failure rethrown on the calling thread.
                                if (message == null) throw new Exception("DratefenVpnService ha chiuso la connessione");
                            } while (message.Type == "EVT");

                            response = message;
                        }
                    }
                    catch (Exception ex)
                    {
                        failure = ex;
                    }
                    finally
                    {
                        // After a timeout the using block has already disposed done, so a late Set
                        // throws ObjectDisposedException; catching it keeps that exception from
                        // going unhandled on the worker thread.
                        try { done.Set(); } catch { }
                    }
                })
                { IsBackground = true }.Start();

                bool completed = done.WaitOne(CONTROL_TIMEOUT);

                // Disposed whether or not the worker finished, so a timed-out exchange does not
                // keep the pipe handle open.
                try { pipe.Dispose(); } catch { }

                if (!completed)
                {
                    ConnectionTrace.Step("IPC: nessuna risposta a {0} entro {1} ms", request.Command, CONTROL_TIMEOUT);
                    throw new TimeoutException(Resources.BROKER_NON_RAGGIUNGIBILE);
                }
            }

            if (failure != null) throw failure;

            ConnectionTrace.Detail("IPC: risposta a {0}: ok={1} error={2}", request.Command, response.Ok, response.Error ?? "-");
            // A protocol mismatch throws even for callers that inspect Ok themselves; other error
            // replies are returned as they are.
            if (!response.Ok && response.Error == "PROTOCOL_MISMATCH")
            {
                throw new Exception(Resources.BROKER_PROTOCOLLO_INCOMPATIBILE);
            }

            return response;
        }

        /// <summary>
        /// Only the slot is optional on the request; profile and text are assigned even when null.
        /// A reply with Ok false becomes an exception whose message comes from Describe.
        /// </summary>
        public static IpcMessage Require(string command, TunnelSlot? slot = null, TunnelProfile profile = null, string text = null)
        {
            IpcMessage request = IpcMessage.Request(command);
            if (slot.HasValue) request.Slot = slot.Value.ToString();
            request.Profile = profile;
            request.Text = text;

            IpcMessage response = Control(request);
            if (!response.Ok) throw new Exception(Describe(response, command));
            return response;
        }

        // Tunnel lato client.
        // Una volta avviato, la pipe viene tenuta aperta per ricevere gli eventi del tunnel.
        // onEvent riceve ogni evento ricevuto dal servizio; la funzione ritorna quando
        // il tunnel arriva a uno stato terminale o la pipe si chiude.
        public static void RunTunnel(TunnelSlot slot, TunnelProfile profile, string owner, Action<IpcMessage> onEvent)
        {
            ConnectionTrace.Step("IPC: apertura canale tunnel per lo slot {0}", slot);
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(
                ".", "DRATEFEN_VPN_BROKER_V1", PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                // Unlike Control, there is no overall deadline here: only Connect is bounded, and
                // the reads below block until the service sends something or closes the pipe.
                pipe.Connect(CONNECT_TIMEOUT);

                using (IpcChannel channel = new IpcChannel(pipe))
                {
                    IpcMessage request = IpcMessage.Request("START_TUNNEL");
                    request.Id = Guid.NewGuid().ToString("N");
                    request.Slot = slot.ToString();
                    request.Profile = profile;
                    request.Text = owner;
                    channel.Write(request);

                    // La prima risposta è l'esito dell'avvio; gli eventi arrivati prima vengono inoltrati.
                    IpcMessage first = null;
                    while (first == null)
                    {
                        IpcMessage msg = channel.Read();
                        if (msg == null) throw new Exception("DratefenVpnService ha chiuso la connessione");
                        if (msg.Type == "EVT") onEvent(msg);
                        else first = msg;
                    }

                    // A failed start throws here, after any earlier events have already been
                    // passed to onEvent.
                    if (!first.Ok) throw new Exception(Describe(first, "START_TUNNEL"));
                    ConnectionTrace.Step("IPC: tunnel {0} accettato dal servizio, in ascolto degli eventi", slot);

                    // Eventi fino alla terminazione.
                    while (true)
                    {
                        IpcMessage msg = channel.Read();
                        if (msg == null)
                        {
                            ConnectionTrace.Step("IPC: canale del tunnel {0} chiuso dal servizio", slot);
                            break;
                        }
                        if (msg.Type != "EVT") continue;

                        if (msg.Command == "STATE") ConnectionTrace.Step("IPC: stato {0} per lo slot {1}", msg.State, slot);
                        onEvent(msg);

                        // The event is delivered before the loop ends, so onEvent also sees the
                        // terminal STATE; for example, an ERROR state is forwarded and then the
                        // pipe is closed.
                        if (msg.Command == "STATE" && IsTerminal(msg.State)) break;
                    }
                }
            }
        }

        /// <summary>
        /// Example: Error TUNNEL_BUSY with empty Text fills the busy message with "?"; an unknown
        /// code is returned raw, and a null Error falls back to the command name.
        /// </summary>
        private static string Describe(IpcMessage response, string command)
        {
            if (response == null) return command;
            switch (response.Error)
            {
                case "TUNNEL_BUSY":
                    return string.Format(Resources.BROKER_TUNNEL_IN_USO, string.IsNullOrEmpty(response.Text) ? "?" : response.Text);
                case "ACCESS_DENIED":       return Resources.BROKER_ACCESSO_NEGATO;
                case "PROTOCOL_MISMATCH":   return Resources.BROKER_PROTOCOLLO_INCOMPATIBILE;
                default:                    return response.Error ?? command;
            }
        }

        private static bool IsTerminal(string state)
        {
            // The comparison with the enum names is exact and case-sensitive, and only these two
            // states end RunTunnel's event loop.
            return state == TunnelState.CONNECTED.ToString()
                || state == TunnelState.ERROR.ToString();
        }

        // Common failure handler for broker commands.
        public static bool Try(string command, TunnelSlot? slot = null, TunnelProfile profile = null)
        {
            try
            {
                Require(command, slot, profile);
                return true;
            }
            catch (Exception ex)
            {
                // Timeouts and error replies that Require turned into exceptions are all logged
                // with the command and the message, then reported as false.
                it.dratefen.logger.Logger.Add(it.dratefen.logger.LogLevel.ERROR, string.Format("BROKER {0} [{1}]", command, ex.Message), ex);
                return false;
            }
        }
    }
}
