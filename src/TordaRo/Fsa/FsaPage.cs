using System;
using System.Collections.Generic;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;

namespace TordaRo.Fsa
{
    internal enum FsaStage { Starting, NeedsLogin, Ready, Submitting, PeriodMismatch, AllDone, Finalized }

    internal sealed class FsaPage : UserControl
    {
        public event EventHandler StageChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler SubmissionFinished;
        public FsaStage Stage { get; private set; }
        public string StageText { get; private set; }
        public bool IsSubmitting { get; private set; }
        public int PendingCount { get; private set; }
        public decimal PendingTotal { get; private set; }
        public int LineCount { get; private set; }
        public int DoneCount { get; private set; }
        public decimal ErpTotal { get; private set; }
        public List<string> FailedLines { get; } = new List<string>();
        public int ProgressDone { get; private set; }
        public int ProgressTotal { get; private set; }
        public string ProgressText { get; private set; }
        public List<string> Differences() { throw new NotImplementedException(); }
        public void Open(AppSettings settings, FsaProfile profile, ReferenceMonth month, List<DeclarationLine> lines) { throw new NotImplementedException(); }
        public void SubmitAll() { throw new NotImplementedException(); }
        public void CancelSubmit() { throw new NotImplementedException(); }
    }
}
