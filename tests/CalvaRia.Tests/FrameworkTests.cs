/*
 * Checks two standalone helpers without any service: a manager that hands out awaitable tasks
 * keyed by id and settles them by completion, failure or timeout, and a calculator that averages
 * latency over a fixed window of heartbeat responses.
 */
using System;
using System.Threading.Tasks;
using CalvaRia.Endpoint;
using CalvaRia.Framework;
using Xunit;

namespace CalvaRia.Tests
{
    public class FrameworkTests
    {
        [Fact]
        public async Task TaskManagerCompletesFailsAndTimesOutTasksById()
        {
            var manager = new ExpiringTaskManager<string>(TimeSpan.FromSeconds(5));

            var completed = manager.CreateTask("a");
            // A second CreateTask with an id still pending throws at once, before any task is
            // returned; reading Id only gives the lambda a value to return.
            Assert.Throws<InvalidOperationException>(() => manager.CreateTask("a").Id);
            manager.Complete("a", "done");
            Assert.Equal("done", await completed);
            // Once settled, the id is dropped, so it could be used again.
            Assert.False(manager.Contains("a"));

            var failed = manager.CreateTask("b");
            manager.CompleteExceptionally("b", new ArgumentException("refused"));
            await Assert.ThrowsAsync<ArgumentException>(() => failed);

            // The 50 ms per-task timeout overrides the manager's five-second default, so the task
            // faults with TimeoutException almost at once.
            await Assert.ThrowsAsync<TimeoutException>(() => manager.CreateTask("c", TimeSpan.FromMilliseconds(50)));
        }

        [Fact]
        public void LatencyAveragesTheLastWindowOfHeartbeats()
        {
            // Window of 2: only the two most recent responses count, and an empty calculator
            // reports zero points.
            var calculator = new LatencyCalculator(2);
            Assert.Equal(0, calculator.Calculate().Points);

            foreach (var millis in new[] { 1000, 200, 100 })
            {
                calculator.Add(new HeartbeatResponse(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - millis, 0));
            }

            var latency = calculator.Calculate();
            Assert.Equal(2, latency.Points);
            // The 1000 ms sample falls out of the window, leaving (200 + 100) / 2 = 150; the upper
            // bound allows for a millisecond passing between Add and Calculate.
            Assert.InRange(latency.AverageMillis, 150, 151);
        }
    }
}
