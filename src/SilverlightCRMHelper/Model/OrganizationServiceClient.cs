/*
 * A WCF client for three organization-service operations. Each XxxAsync method hands
 * ClientBase.InvokeAsync three delegates: a begin step over the channel, an end step that packs
 * the outcome into an object array, and a completion step that turns InvokeAsync's event args into
 * the operation's own args and raises the matching event. InvokeAsync captures the
 * SynchronizationContext of the caller and posts the completion step through it, so handlers run
 * on that context. The user state given to RetrieveMultipleAsync comes back as e.UserState, which
 * CrmHelper uses to tell concurrent calls apart. Create and Update always pass null.
 */
using System;
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SilverlightCRMHelper.Model
{
    [ServiceContract(Namespace = "http://schemas.microsoft.com/xrm/2011/Contracts/Services")]
    public interface IOrganizationService
    {
        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginCreate(Entity entity, AsyncCallback callback, object asyncState);
        /// <summary>
        /// End methods carry no OperationContract: with AsyncPattern, WCF pairs each End method
        /// with its Begin method by name.
        /// </summary>
        Guid EndCreate(IAsyncResult result);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginUpdate(Entity entity, AsyncCallback callback, object asyncState);
        void EndUpdate(IAsyncResult result);

        [OperationContract(AsyncPattern = true)]
        IAsyncResult BeginRetrieveMultiple(QueryBase query, AsyncCallback callback, object asyncState);
        EntityCollection EndRetrieveMultiple(IAsyncResult result);
    }

    /// <summary>
    /// Client of the organization service; each Completed event comes back on the caller's SynchronizationContext.
    /// </summary>
    public class OrganizationServiceClient : ClientBase<IOrganizationService>
    {
        public OrganizationServiceClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public event EventHandler<CreateCompletedEventArgs> CreateCompleted;
        public event EventHandler<AsyncCompletedEventArgs> UpdateCompleted;
        public event EventHandler<RetrieveMultipleCompletedEventArgs> RetrieveMultipleCompleted;

        public void CreateAsync(Entity entity)
        {
            InvokeAsync((inValues, callback, state) => Channel.BeginCreate((Entity)inValues[0], callback, state), new object[] { entity },
                result => new object[] { Channel.EndCreate(result) },
                state => OnCompleted(CreateCompleted, (InvokeAsyncCompletedEventArgs)state, e => new CreateCompletedEventArgs(e.Error, e.Cancelled, e.UserState)), null);
        }

        public void UpdateAsync(Entity entity)
        {
            InvokeAsync((inValues, callback, state) => Channel.BeginUpdate((Entity)inValues[0], callback, state), new object[] { entity },
                result => { Channel.EndUpdate(result); return null; },
                state => OnCompleted(UpdateCompleted, (InvokeAsyncCompletedEventArgs)state, e => new AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState)), null);
        }

        public void RetrieveMultipleAsync(QueryBase query, object userState)
        {
            InvokeAsync((inValues, callback, state) => Channel.BeginRetrieveMultiple((QueryBase)inValues[0], callback, state), new object[] { query },
                result => new object[] { Channel.EndRetrieveMultiple(result) },
                state => OnCompleted(RetrieveMultipleCompleted, (InvokeAsyncCompletedEventArgs)state, e => new RetrieveMultipleCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)), userState);
        }

        /// <summary>
        /// The event's delegate is read when the completion step runs, so only handlers subscribed
        /// at that moment are called. With none, the outcome is dropped.
        /// </summary>
        private void OnCompleted<TEventArgs>(EventHandler<TEventArgs> handler, InvokeAsyncCompletedEventArgs e, Func<InvokeAsyncCompletedEventArgs, TEventArgs> eventArgs)
        {
            if (handler != null)
                handler(this, eventArgs(e));
        }
    }

    public class CreateCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CreateCompletedEventArgs(Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
        }
    }

    public class RetrieveMultipleCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] _results;

        public RetrieveMultipleCompletedEventArgs(object[] results, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            _results = results;
        }

        public EntityCollection Result
        {
            // RaiseExceptionIfNecessary throws InvalidOperationException when the call was
            // cancelled and a TargetInvocationException wrapping Error when it failed, so callers
            // test Error first, as CrmHelper does. Otherwise _results[0] is what
            // EndRetrieveMultiple returned.
            get { RaiseExceptionIfNecessary(); return (EntityCollection)_results[0]; }
        }
    }
}
