/*
 * Tests Windows Forms and threading helpers: property-grid converters, double buffering, an update
 * limiter, asynchronous calls, decoupled callbacks, thread creation with a culture, and log and
 * debug output. Several tests need this thread's message loop and drive it through PumpUntil. The
 * assembly attribute turns off parallel runs for every test class, so the static handlers, the
 * shared files and the process-wide trace listeners are used by one test at a time.
 */
using SupportLibrary.AsyncCall;
using SupportLibrary.Control;
using SupportLibrary.DebugConsole;
using SupportLibrary.LogConsole;
using SupportLibrary.PropertyGrid;
using SupportLibrary.Threading;
using SupportLibrary.UpdateLimiter;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class UiThreadingTests
    {
        // Runs the Windows Forms message loop of this thread until done or 5 s have passed.
        static void PumpUntil(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            // A timeout ends the loop without failing, and the caller's assertion then reports it.
            while (done() == false && DateTime.Now < end)
            {
                // DoEvents handles queued messages such as timer ticks and marshalled calls, and
                // the short sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        [Fact]
        public void PropertyGridListsParseBackTheirOwnItems()
        {
            // Pairs each converter with its static GetItem, which maps a shown string back to its
            // code.
            var converters = new List<Tuple<TypeConverter, Func<string, byte?>>>
            {
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cDimmingSpeedConverter(), cPropertyGrid.cDimmingSpeedConverter.GetItem),
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cDimmingRateConverter(), cPropertyGrid.cDimmingRateConverter.GetItem),
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cGearModusConverter(), cPropertyGrid.cGearModusConverter.GetItem),
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cGearDTModusConverter(), cPropertyGrid.cGearDTModusConverter.GetItem),
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cColourTypeConverter(), cPropertyGrid.cColourTypeConverter.GetItem),
                Tuple.Create<TypeConverter, Func<string, byte?>>(new cPropertyGrid.cAssignedColourConverter(), cPropertyGrid.cAssignedColourConverter.GetItem),
            };
            foreach (var converter in converters)
            {
                List<string> items = converter.Item1.GetStandardValues(null).Cast<string>().ToList();
                // Every listed item must parse to a code, with no two sharing one, so the count of
                // distinct non-null codes equals the count of items.
                Assert.Equal(items.Count, items.Select(converter.Item2).Where(code => code != null).Distinct().Count());
                Assert.Null(converter.Item2("-"));
            }
            // The full shown text, with its note in brackets, parses to its code.
            Assert.Equal(new byte?[] { 3 }, new[] { cPropertyGrid.cDimmingSpeedConverter.GetItem("3 (1.4 s)") });
            // The byte overload maps a code back to its name.
            Assert.Equal("Tc", cPropertyGrid.cColourTypeConverter.GetItem((byte)32));
            Assert.Equal(cPropertyGrid.cColourTypeConverter.GetItems(), new cPropertyGrid.cColourTypeConverter().GetStandardValues(null).Cast<string>());
            Assert.Equal(new[] { "yes", "no" }, new cPropertyGrid.cYesNo().GetStandardValues(null).Cast<string>());
            Assert.Equal(false, cPropertyGrid.cYesNo.GetItem("no"));
            // Parsing is case-sensitive, so Yes is not an item.
            Assert.Null(cPropertyGrid.cYesNo.GetItem("Yes"));
        }

        [Fact]
        public void DoubleBufferingIsSetOnAControl()
        {
            Panel panel = new Panel();
            // DoubleBuffered is protected, so it is read through reflection.
            PropertyInfo double_buffered = typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.False((bool)double_buffered.GetValue(panel));
            cControl.SetDoubleBuffered(panel);
            Assert.True((bool)double_buffered.GetValue(panel));
        }

        [Fact]
        public void UpdateLimiterFoldsCallsInsideTheWindowIntoOneTrailingUpdate()
        {
            int updates = 0;
            // Updates are folded within a 100 ms window.
            cUpdateLimiter limiter = new cUpdateLimiter(100, false, () => updates++);
            limiter.Update();
            limiter.Update();
            limiter.Update();
            // The first call runs at once, and the next two fall inside the window and are held.
            Assert.Equal(1, updates);
            // They arrive as one trailing update, which the test waits for while pumping messages.
            PumpUntil(() => updates == 2);
            Assert.Equal(2, updates);
            limiter.ForceUpdate();
            Assert.Equal(3, updates);

            // After ForceBlock nothing runs, even over more than two windows.
            limiter.ForceBlock();
            Assert.Equal(3, updates);
            DateTime window_end = DateTime.Now.AddMilliseconds(250);
            PumpUntil(() => DateTime.Now > window_end);
            Assert.Equal(3, updates);
        }

        [Fact]
        public void AsyncCallsRunOnThePoolAndHandBackTheirResult()
        {
            int caller_thread = Thread.CurrentThread.ManagedThreadId;
            // The delegate adds 1000 if it runs on the calling thread, so getting 42 from 21 shows
            // it ran elsewhere.
            cAsyncCall call = cAsyncCall.BeginInvoke(o => (int)o * 2 + (Thread.CurrentThread.ManagedThreadId == caller_thread ? 1000 : 0), 21);
            Assert.True(call.WaitOne());
            Assert.Equal(42, cAsyncCall.EndInvoke(call));

            object[] seen = null;
            // The array reaches the delegate as one argument, and EndInvoke gives null here.
            cAsyncCall array_call = cAsyncCall.BeginInvoke((object[] o) => seen = o, new object[] { 1, "two" });
            Assert.Null(cAsyncCall.EndInvoke(array_call));
            Assert.Equal(new object[] { 1, "two" }, seen);
            // An exception inside the call comes back from EndInvoke with its own type.
            Assert.Throws<InvalidOperationException>(() => cAsyncCall.EndInvoke(cAsyncCall.BeginInvoke(() => { throw new InvalidOperationException(); })));
            // With a null delegate, the wait handle is not set within 10 ms.
            Assert.False(cAsyncCall.BeginInvoke((SupportLibrary.Delegates.dVoidMethod)null).WaitOne(10));
        }

        [Fact]
        public void DecoupledCallbacksArriveInOrderOnlyWhileStarted()
        {
            List<object> received = new List<object>();
            // Callbacks run on another thread while the test reads the list, hence the lock.
            cDecoupledCallback decoupled = new cDecoupledCallback((object o) => { lock (received) { received.Add(o); } });
            // Sent before Start, this does not arrive, as the list later holds exactly 0 to 19.
            decoupled.Callback("before start");
            decoupled.Start();
            for (int i = 0; i < 20; i++)
            {
                decoupled.Callback(i);
            }
            PumpUntil(() => { lock (received) { return received.Count == 20; } });
            // The order is kept.
            Assert.Equal(Enumerable.Range(0, 20).Cast<object>(), received);
            decoupled.StopAndClearDecoupling();
            decoupled.Callback(99);
            // Gives a late delivery of 99 time to show up.
            Thread.Sleep(100);
            Assert.Equal(20, received.Count);
        }

        [Fact]
        public void DecoupledCallbacksWithAControlRunOnItsThread()
        {
            using (Form form = new Form())
            {
                // Reading Handle creates the window handle, which calls to the form's thread
                // require.
                IntPtr handle = form.Handle;
                int gui_thread = Thread.CurrentThread.ManagedThreadId;
                List<int> threads = new List<int>();
                cDecoupledCallback decoupled = new cDecoupledCallback(() => threads.Add(Thread.CurrentThread.ManagedThreadId), form);
                decoupled.Start();
                decoupled.Callback();
                decoupled.Callback();
                PumpUntil(() => threads.Count == 2);
                // Both callbacks ran on the test thread, which is why messages must be pumped.
                Assert.Equal(new[] { gui_thread, gui_thread }, threads);
            }
        }

        [Fact]
        public void ThreadsAreCreatedWithTheirCulture()
        {
            // From a thread of another culture, so a culture left unset shows. Mono sets the
            // culture given to a new thread on the creating thread too, hence the restore.
            CultureInfo own = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("fr-FR");
            try
            {
                string seen = null;
                ThreadStart note = () => seen = Thread.CurrentThread.CurrentCulture.Name + "|" + Thread.CurrentThread.Name;
                Thread derived = cThread.Create(note, false);
                derived.Start();
                derived.Join();
                // The new thread gets the creating thread's fr-FR, and its unset name adds nothing
                // after the bar.
                Assert.Equal("fr-FR|", seen);

                Thread invariant = cThread.Create_InvariantCulture(note, null);
                invariant.Start();
                invariant.Join();
                // The invariant culture's name is empty.
                Assert.Equal("|", seen);

                Thread german = cThread.Create_Culture(note, true, ThreadPriority.BelowNormal, "worker", new CultureInfo("de-DE"));
                // The second argument makes the thread a background thread.
                Assert.True(german.IsBackground);
                german.Start();
                german.Join();
                Assert.Equal("de-DE|worker", seen);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = own;
            }
        }

        [Fact]
        public void LogFileAndDebugOutputGetTheText()
        {
            // Starts from no file; File.Delete ignores a missing one.
            File.Delete("console.log");
            Assert.True(cLogConsole.OpenOutput("console.log"));
            cLogConsole.Output("first line");
            Assert.True(cLogConsole.CloseOutput());
            // Output while closed is not written, and reopening appends, leaving two lines.
            cLogConsole.Output("after close");
            Assert.True(cLogConsole.OpenOutput("console.log"));
            cLogConsole.Output("appended");
            cLogConsole.CloseOutput();
            string[] lines = File.ReadAllLines("console.log");
            Assert.Equal(2, lines.Length);
            // Each line carries the writing thread's ID before the text.
            Assert.EndsWith("[ID=" + Thread.CurrentThread.ManagedThreadId + "]: first line", lines[0]);
            Assert.EndsWith("appended", lines[1]);

            StringWriter writer = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(writer);
            // The listener captures the debug output, and it is removed in finally so the
            // process-wide list is left as it was found.
            Trace.Listeners.Add(listener);
            try
            {
                cDebugConsole.Output("debug text");
                listener.Flush();
            }
            finally
            {
                Trace.Listeners.Remove(listener);
            }
            Assert.Contains("debug text", writer.ToString());
        }
    }
}
