// Stand-in for the synchronous PublishOnUIThread of older Caliburn.Micro versions, which
// Caliburn.Micro.Core 5 no longer has.
using System.Threading.Tasks;

namespace Caliburn.Micro
{
    /// <summary>
    /// Publishes a message on the UI thread and waits until it is handled, so that messages arrive
    /// in the order they are published.
    /// </summary>
    public static class SynchronousPublishExtensions
    {
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.PublishOnUIThreadAsync(message).GetAwaiter().GetResult();
        }
    }
}
