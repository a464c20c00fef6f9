/*
 * Each test checks when OSMODE is restored after a tool has changed it. It is restored only once,
 * when the outermost tool ends. It is also restored after a managed Lisp call, and only on
 * reactivation when the tool ended while its document was inactive. Every finally block sets 4133
 * again so that the next test starts from the same value.
 */
using System;
using AcadHost;
using RenraRel.Workspace;
using Xunit;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace RenraRel.Tests
{
    public class PreferenceGuardTests
    {
        /// <summary>
        /// Reads OSMODE back as a short, which is why the asserts compare against (short) values.
        /// </summary>
        static object Osmode => AcApp.GetSystemVariable("OSMODE");
        static void Set(object v) => AcApp.SetSystemVariable("OSMODE", v);

        [Fact]
        public void VariableChangedDuringAToolIsRestoredOnceWhenTheOutermostToolEnds()
        {
            var doc = Drawing.Open(); var output = Drawing.Answer(doc); object nested = null;
            try
            {
                // The nested tool runs and ends inside the launcher. nested records OSMODE
                // straight after it, before the launcher closes.
                Ui.When<Launcher>(l => { Set(0); Host.Execute("ICGEOMETRYQA"); nested = Osmode; l.Close(); });
                Host.Execute("ICSURVEYTOOLS");
                // The tool run inside the launcher ended without restoring; the launcher's end restored.
                Assert.Equal((short)0, nested);
                Assert.Equal((short)4133, Osmode);
                Assert.Contains("licence could not be confirmed", output.ToString());
            }
            finally { Set(4133); }
        }

        [Fact]
        public void ManagedLispCallRestoresWhenItEnds()
        {
            Drawing.Answer(Drawing.Open());
            try
            {
                Ui.When<LegacyWindow>(w => { Set(0); w.Close(); });
                Host.Execute("(ic-managed-form \"(A B nil nil nil nil nil nil)\")");
                Assert.Equal((short)4133, Osmode);
            }
            finally { Set(4133); }
        }

        [Fact]
        public void DocumentInactiveWhenTheToolEndsIsRestoredWhenActivatedAgain()
        {
            var first = Drawing.Open(); Drawing.Answer(first); var second = Drawing.Open(); Drawing.Answer(second);
            try
            {
                AcApp.DocumentManager.MdiActiveDocument = first;
                // The active document moves to second before OSMODE is changed, so the restore
                // belongs to first and waits until first is active again.
                Ui.When<Launcher>(l => { AcApp.DocumentManager.MdiActiveDocument = second; Set(0); l.Close(); });
                Host.Execute("ICSURVEYTOOLS");
                Assert.Equal((short)0, Osmode);
                AcApp.DocumentManager.MdiActiveDocument = first;
                Assert.Equal((short)4133, Osmode);
            }
            finally { Set(4133); }
        }
    }
}
