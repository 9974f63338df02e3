/*
 * Checks, through reflection on the private timer field, that setting the shared context's garbage
 * collection interval reaches the timer already running.
 */
using System.Reflection;
using System.Timers;
using Xunit;

namespace WebBinding.Tests
{
    public class BinderContextTests
    {
        [Fact]
        public void GarbageCollectionIntervalReachesTheRunningTimer()
        {
            BinderContext context = BinderContext.Instance;
            FieldInfo timerField = typeof(BinderContext).GetField("_gcTimer", BindingFlags.NonPublic | BindingFlags.Instance);

            context.GarbageCollectionInterval = 1234;

            Assert.Equal(1234, ((Timer)timerField.GetValue(context)).Interval);
        }
    }
}
