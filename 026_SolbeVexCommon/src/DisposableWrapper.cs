using System;
using System.ServiceModel;

namespace SolbeVex.Common
{
    /// <summary>
    /// Lets a using block end the life of an object that may not be IDisposable, such as a WCF
    /// proxy typed as its contract: a communication object is closed, or aborted when it is
    /// faulted or closing fails (so the block's own exception is not hidden); any other
    /// IDisposable is disposed.
    /// </summary>
    public sealed class DisposableWrapper : IDisposable
    {
        private readonly object wrapped;

        public DisposableWrapper(object wrapped)
        {
            this.wrapped = wrapped;
        }

        public void Dispose()
        {
            var communicationObject = wrapped as ICommunicationObject;
            if (communicationObject == null)
            {
                var disposable = wrapped as IDisposable;
                if (disposable != null)
                {
                    disposable.Dispose();
                }
                return;
            }

            if (communicationObject.State == CommunicationState.Faulted)
            {
                communicationObject.Abort();
                return;
            }
            try
            {
                communicationObject.Close();
            }
            catch (CommunicationException)
            {
                communicationObject.Abort();
            }
            catch (TimeoutException)
            {
                communicationObject.Abort();
            }
        }
    }
}
