/*
 * Drives cReflection by name against the nested cSample, which offers a field, a property with a
 * DisplayName, an event, two constructors, and an instance and a static method. The second test
 * checks cTime's clock strings and its elapsed-time helpers with a real sleep.
 */
using SupportLibrary.Reflection;
using SupportLibrary.Time;
using System;
using System.ComponentModel;
using Xunit;

namespace Tests
{
    public class ReflectionTimeTests
    {
        public class cSample
        {
            public int m_count = 3;
            [DisplayName("Shown name")]
            public string Label { get; set; }
            public event EventHandler Changed;
            public cSample() { }
            public cSample(int count) { m_count = count; }
            public int Twice(int value) { return value * 2; }
            public static string Hello(string name) { return "hello " + name; }
            public void RaiseChanged() { Changed?.Invoke(this, EventArgs.Empty); }
        }

        [Fact]
        public void MembersAreFoundReadWrittenAndInvokedByName()
        {
            cSample sample = new cSample();
            // A nested type's full name uses +.
            Assert.Equal(typeof(cSample), cReflection.FindType("Tests.ReflectionTimeTests+cSample", typeof(cSample).Assembly));
            Assert.Equal(typeof(cSample), cReflection.FindType("cSample", typeof(ReflectionTimeTests).GetNestedTypes()));
            Assert.Equal(8, cReflection.InvokeMethod("Twice", new object[] { 4 }, sample));
            Assert.Equal("hello you", cReflection.InvokeStaticMethod("Hello", new object[] { "you" }, typeof(cSample)));
            // A missing method throws a plain Exception, which is the exact type Assert.Throws
            // needs.
            Assert.Throws<Exception>(() => cReflection.InvokeMethod("Missing", null, sample));

            Assert.Equal(3, cReflection.GetValue<int>("m_count", sample));
            // Asking for a long from an int field yields the default 0, not a widened value.
            Assert.Equal(0L, cReflection.GetValue<long>("m_count", sample));
            Assert.True(cReflection.SetValue("m_count", 5, sample));
            // A string is refused for the int field, which keeps 5.
            Assert.False(cReflection.SetValue("m_count", "five", sample));
            Assert.Equal(5, sample.m_count);
            Assert.Throws<Exception>(() => cReflection.GetValue("m_missing", sample));

            Assert.True(cReflection.SetProperty("Label", "text", sample));
            Assert.Equal("text", cReflection.GetProperty<string>("Label", sample));
            Assert.Equal("Shown name", cReflection.GetPropertyDisplayName(cReflection.FindProperty("Label", typeof(cSample))));
            // Only m_count is a public instance int; with the default flags nothing is found and
            // null comes back.
            Assert.Single(cReflection.CollectValues(typeof(cSample), typeof(int), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public));
            Assert.Null(cReflection.CollectValues(typeof(cSample), typeof(int)));

            int raised = 0;
            EventHandler handler = (sender, e) => raised++;
            Assert.True(cReflection.AddEvent("Changed", handler, sample));
            sample.RaiseChanged();
            Assert.True(cReflection.RemoveEvent("Changed", handler, sample));
            sample.RaiseChanged();
            // The handler ran once, before it was removed.
            Assert.Equal(1, raised);

            Assert.Equal(new[] { typeof(object), typeof(EventArgs) }, cReflection.GetDelegateParameterTypes(typeof(EventHandler)));
            Assert.Equal(typeof(void), cReflection.GetDelegateReturnTypes(typeof(EventHandler)));
            // The extra argument selects the int constructor, while an interface cannot be created
            // and gives null.
            Assert.Equal(7, ((cSample)cReflection.CreateInstance(typeof(cSample), 7)).m_count);
            Assert.Null(cReflection.CreateInstance(typeof(IDisposable)));
        }

        [Fact]
        public void TimeStampsDeltasAndClockStrings()
        {
            // 1234 ticks are 123.4 microseconds, so the microsecond part is 123, while the clock
            // string stops at milliseconds.
            DateTime time = new DateTime(2024, 2, 3, 4, 5, 6, 789).AddTicks(1234);
            Assert.Equal("2024-02-03 04:05:06.789", cTime.GetClockTime(time));
            Assert.Equal("04:05", cTime.GetClockTimeFromTicks(time.Ticks, "HH:mm"));
            Assert.Equal(123, cTime.GetMicrosecondsOnly(time));

            long start = cTime.GetNow(cTime.eDeltaFormat.MILLISECOND);
            System.Threading.Thread.Sleep(50);
            long delta = cTime.GetDelta(cTime.eDeltaFormat.MILLISECOND, start);
            // The wide bounds allow for sleep and timer granularity.
            Assert.InRange(delta, 45, 2000);
            // The DateTime overload measures from a given start, and the range allows for timing
            // slack.
            Assert.InRange(cTime.GetDelta(cTime.eDeltaFormat.SECOND, DateTime.Now.AddSeconds(-3)), 2, 4);
        }
    }
}
