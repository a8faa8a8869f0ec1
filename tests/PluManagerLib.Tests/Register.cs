using System;
using System.Threading;
using System.Threading.Tasks;
using Veltano.PluManager;
using Xunit;

// Every test talks to the one register stand-in over the one serial line.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PluManagerLib.Tests
{
    /// <summary>
    /// Drives a CommunicationManager as the windows do: start a command, wait for
    /// CommunicationManagerCompleted, hand back its outcome.
    /// </summary>
    static class Register
    {
        public static string Port
        {
            get { return Environment.GetEnvironmentVariable("ECR_PORT") ?? throw new InvalidOperationException("ECR_PORT is not set: run the tests through stubs/ecr/with-ecr"); }
        }

        public static CommunicationManager Connect()
        {
            return new CommunicationManager(Port);
        }

        public static CommunicationManager.CommunicationManagerCompletedEventArgs Run(this CommunicationManager manager, COMMUNICATION_COMMAND cmd, Action<CommunicationManager> whileRunning = null)
        {
            CommunicationManager.CommunicationManagerCompletedEventArgs outcome = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            EventHandler<CommunicationManager.CommunicationManagerCompletedEventArgs> completed = (sender, e) => { outcome = e; done.Set(); };
            manager.CommunicationManagerCompleted += completed;
            try
            {
                // Started off the test's synchronization context, so the worker's events are not
                // queued behind the waiting test.
                Task.Run(() => { manager.StartCommunication(cmd); whileRunning?.Invoke(manager); }).Wait();
                Assert.True(done.Wait(TimeSpan.FromMinutes(3)), cmd + " did not complete");
            }
            finally
            {
                manager.CommunicationManagerCompleted -= completed;
            }
            Assert.Equal(cmd, outcome.CompletedCommand);
            return outcome;
        }

        public static void Ok(this CommunicationManager manager, COMMUNICATION_COMMAND cmd)
        {
            var outcome = manager.Run(cmd);
            Assert.True(outcome.Message == COMMUNICATION_MESSAGE.COMMUNCATION_SUCCESSFUL, cmd + " failed: " + outcome.Exception);
        }

        public static Exception Fails(this CommunicationManager manager, COMMUNICATION_COMMAND cmd)
        {
            var outcome = manager.Run(cmd);
            Assert.Equal(COMMUNICATION_MESSAGE.EXCEPTION, outcome.Message);
            Assert.NotNull(outcome.Exception);
            return outcome.Exception;
        }
    }
}
