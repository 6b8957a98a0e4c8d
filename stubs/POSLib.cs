// STAND-IN for the Smartpay terminal's POS library (Provenco.Payments.VTS.R100.Client.POSLibCommon
// and .POSLib32), which no registry serves. Only the members SmartlinkController uses. Its terminal
// answers each request from what was sent, per EFTPOS_STANDIN_ANSWER (see StandIn.cs), later and on
// the thread that sent it, and keeps its last card transaction for Journal.GetTransResult.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using Provenco.Payments.VTS.R100.Client.POSLibCommon;
using Stubs;

namespace Provenco.Payments.VTS.R100.Client.POSLibCommon
{
    public enum RequestResult
    {
        OK,
        UnknownFunction
    }

    public delegate void ExecuteCompleteDelegate(ExecuteFunctionResult result);

    public class ExecuteFunctionResult
    {
        public ExecuteFunctionResult(RequestResult requestResult, NameValueCollection returnValues)
        {
            RequestResult = requestResult;
            ReturnValues = returnValues;
        }

        public RequestResult RequestResult { get; private set; }
        public NameValueCollection ReturnValues { get; private set; }
    }

    public interface ITerminalSession : IDisposable
    {
        bool IsOpen { get; }
        object PrinterHandler { get; set; }
        bool Open(string terminalName, string posLabel);
        void Close();
        /// <summary>Drops the answers still owed to this session.</summary>
        void Interrupt();
        void BeginExecuteFunction(NameValueCollection args, ExecuteCompleteDelegate callback);
    }
}

namespace Provenco.Payments.VTS.R100.Client.POSLib32
{
    public static class ServerAgent
    {
        private static bool _Initialised;
        private static NameValueCollection _LastTransaction;
        private static int _AcquirerRef;

        public static void Initialise(string applicationName, object options)
        {
            _Initialised = true;
        }

        public static void Finalise()
        {
            CheckInitialised();
            _Initialised = false;
        }

        public static ITerminalSession CreateSession()
        {
            CheckInitialised();
            return new TerminalSession();
        }

        private static void CheckInitialised()
        {
            if (!_Initialised)
                throw new InvalidOperationException("The ServerAgent is not initialised.");
        }

        /// <summary>The terminal's work: the reply to one request, or null for a function it does not know.</summary>
        internal static NameValueCollection Execute(NameValueCollection args)
        {
            var reply = new NameValueCollection(args);
            var function = args["Function"];
            if (function.StartsWith("Card."))
            {
                reply["Result"] = StandIn.Approves ? "OK-ACCEPTED" : StandIn.Answer == "cancel" ? "CANCELLED" : "OK-DECLINED";
                reply["AdditionalResultText"] = StandIn.Response;
                reply["AcquirerRef"] = (++_AcquirerRef).ToString("D6");
                reply["CustomerCard.Type"] = StandIn.CardType;
                var total = Convert.ToDecimal(args["Amount.Total"], CultureInfo.InvariantCulture) / 100;
                var cash = Convert.ToDecimal(args["Amount.Cash"], CultureInfo.InvariantCulture) / 100;
                reply["ReceiptData"] = string.Join(Environment.NewLine, StandIn.ReceiptLines(function.Substring(5).ToUpperInvariant(), total, cash));
                _LastTransaction = reply;
            }
            else if (function == "Journal.GetTransResult")
            {
                if (_LastTransaction != null)
                {
                    foreach (string key in _LastTransaction)
                        reply[key] = _LastTransaction[key];
                    reply["TransactionResult"] = _LastTransaction["Result"];
                }
                reply["Result"] = "OK";
            }
            else if (function == "Journal.ReprintReceipt" || function.StartsWith("Acquirer.") || function == "Terminal.Select")
            {
                reply["Result"] = StandIn.Approves ? "OK" : "FAILED";
                reply["AdditionalResultText"] = function + " " + StandIn.Response;
                if (function == "Journal.ReprintReceipt" && _LastTransaction != null)
                    reply["ReceiptData"] = _LastTransaction["ReceiptData"];
            }
            else
            {
                return null;
            }
            if (reply["ReceiptData"] == null)
                reply["ReceiptData"] = "";
            return reply;
        }
    }

    internal class TerminalSession : ITerminalSession
    {
        // Raised by Interrupt and Dispose: an answer is delivered only if it has not changed since.
        private int _Generation;

        public bool IsOpen { get; private set; }
        public object PrinterHandler { get; set; }

        /// <summary>The terminal knows the till only by a name; an empty one is refused.</summary>
        public bool Open(string terminalName, string posLabel)
        {
            IsOpen = !string.IsNullOrEmpty(terminalName);
            return IsOpen;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void Interrupt()
        {
            _Generation++;
        }

        public void Dispose()
        {
            IsOpen = false;
            _Generation++;
        }

        public void BeginExecuteFunction(NameValueCollection args, ExecuteCompleteDelegate callback)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The session is not open.");
            if (StandIn.Answer == "none")
                return;
            var reply = ServerAgent.Execute(args);
            if (!StandIn.Answers(args["Function"].StartsWith("Card.")))
                return;
            var generation = _Generation;
            var result = new ExecuteFunctionResult(reply == null ? RequestResult.UnknownFunction : RequestResult.OK, reply ?? new NameValueCollection());
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(state =>
            {
                if (generation == _Generation)
                    callback(result);
            }, null);
        }
    }
}
