// STAND-IN, not vendor code: what the three EFTPOS terminal stand-ins in this folder share.
// EFTPOS_STANDIN_ANSWER says how the card holder and the bank answer every request:
//   approve (default), signature (approved, signed for), decline, cancel,
//   none (the terminal does nothing and answers nothing),
//   lost (the terminal approves a sale, but that answer never reaches the till).
// EFTPOS_STANDIN_INSTALLED=no makes the ActiveX stand-ins fail as an unregistered control does.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Stubs
{
    public static class StandIn
    {
        public static string Answer
        {
            get
            {
                var answer = Environment.GetEnvironmentVariable("EFTPOS_STANDIN_ANSWER");
                return string.IsNullOrEmpty(answer) ? "approve" : answer.ToLowerInvariant();
            }
        }

        public static bool Approves
        {
            get { return Answer == "approve" || Answer == "signature" || Answer == "lost"; }
        }

        /// <summary>Whether the till hears back from a request, a sale or another.</summary>
        public static bool Answers(bool sale)
        {
            return Answer != "none" && !(sale && Answer == "lost");
        }

        public static string Response
        {
            get { return Approves ? "APPROVED" : Answer == "cancel" ? "CANCELLED" : "DECLINED"; }
        }

        /// <summary>A signed-for sale was paid by credit card, any other by a PIN on an EFTPOS card.</summary>
        public static string CardType
        {
            get { return Answer == "signature" ? "VISA" : "EFTPOS"; }
        }

        public static string[] ReceiptLines(string kind, decimal amount, decimal cash)
        {
            var lines = new List<string> { "STAND-IN EFTPOS", kind, "AMOUNT " + amount.ToString("0.00"), "CASH " + cash.ToString("0.00"), Response };
            if (Answer == "signature")
                lines.Add("WITH SIGNATURE");
            return lines.ToArray();
        }
    }

    /// <summary>
    /// Base of the two ActiveX stand-ins: a Do... call does its work at once and returns; its
    /// events follow one at a time from a Windows Forms timer, on the UI thread, as a terminal's
    /// would. It keeps the properties of its last transaction.
    /// </summary>
    public abstract class TerminalControl : Control, ISupportInitialize
    {
        private readonly Queue<Action> _Steps = new Queue<Action>();
        private readonly Timer _Timer = new Timer { Interval = 20 };
        private Dictionary<string, object> _Last;
        private bool _Created;

        protected TerminalControl()
        {
            _Timer.Tick += (sender, e) =>
            {
                if (_Steps.Count == 0)
                    _Timer.Stop();
                else
                    _Steps.Dequeue()();
            };
        }

        public AxHost.State OcxState { get; set; }

        public void BeginInit()
        {
        }

        /// <summary>Where a real ActiveX wrapper creates the control, and fails when it is not registered.</summary>
        public void EndInit()
        {
            if (Environment.GetEnvironmentVariable("EFTPOS_STANDIN_INSTALLED") == "no")
                throw new COMException("Class not registered (Exception from HRESULT: 0x80040154 (REGDB_E_CLASSNOTREG))", unchecked((int)0x80040154));
            _Created = true;
        }

        /// <summary>Runs a request per the answer setting, then raises its events in order.</summary>
        protected void Request(string name, bool sale, Action work, params Action[] events)
        {
            CheckCreated(name);
            if (StandIn.Answer == "none")
                return;
            work();
            if (StandIn.Answers(sale))
                Raise(events, 0);
        }

        protected void Fire(EventHandler handler)
        {
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        protected void CheckCreated(string name)
        {
            if (!_Created)
                throw new AxHost.InvalidActiveXStateException(name, AxHost.ActiveXInvokeKind.MethodInvoke);
        }

        // Each event is queued once the one before it was raised, so events of a request made
        // by a handler come before the rest of the request that raised it.
        private void Raise(Action[] events, int index)
        {
            _Steps.Enqueue(() =>
            {
                events[index]();
                if (index + 1 < events.Length)
                    Raise(events, index + 1);
            });
            _Timer.Start();
        }

        protected void KeepAsLast(params string[] properties)
        {
            _Last = properties.ToDictionary(name => name, name => GetType().GetProperty(name).GetValue(this));
        }

        /// <summary>Puts the last transaction's properties back; false when there was none.</summary>
        protected bool RecallLast()
        {
            if (_Last == null)
                return false;
            foreach (var property in _Last)
                GetType().GetProperty(property.Key).SetValue(this, property.Value);
            return true;
        }

        protected string LastReceipt
        {
            get { return _Last == null ? "" : (string)_Last["Receipt"]; }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _Timer.Dispose();
            base.Dispose(disposing);
        }
    }
}
