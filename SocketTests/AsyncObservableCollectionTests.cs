/*
 * Checks that a collection created under a synchronization context raises CollectionChanged at
 * once when items are added on the creating thread, but only posts the event when items are added
 * from another thread. A queueing context installed on the test thread holds posted callbacks
 * until the test runs them, so the event can be observed before and after it is delivered.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NUnit.Framework;
using SimpleCallerCalleeByScokets;

namespace SocketTests
{
    [TestFixture]
    public class AsyncObservableCollectionTests
    {
        /// <summary>
        /// Keeps what is posted to it until the test runs it, as a UI thread's queue would.
        /// </summary>
        private class QueueingContext : SynchronizationContext
        {
            public readonly List<Action> Posted = new List<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (Posted)
                {
                    // Wraps the callback with its state so the test can run it later without
                    // arguments; the lock guards the list because posts arrive from a pool thread.
                    Posted.Add(() => d(state));
                }
            }
        }

        [Test]
        public void CollectionChanged_FiresAtOnceOnCreator_AndIsPostedFromOtherThreads()
        {
            var previous = SynchronizationContext.Current;
            var context = new QueueingContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var collection = new AsyncObservableCollection<string>();
                var raised = new List<string>();
                collection.CollectionChanged += (s, e) => raised.Add((string)e.NewItems[0]);

                collection.Add("creator");
                CollectionAssert.AreEqual(new[] { "creator" }, raised);

                // The add runs on a pool thread, so the assert below expects the event to be
                // queued on the captured context rather than raised yet.
                Task.Run(() => collection.Add("socket thread")).Wait();
                CollectionAssert.AreEqual(new[] { "creator" }, raised);

                context.Posted.ForEach(post => post());
                CollectionAssert.AreEqual(new[] { "creator", "socket thread" }, raised);
            }
            finally
            {
                // Restores the earlier context so later tests on this thread are not routed
                // through the queue.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }
    }
}
