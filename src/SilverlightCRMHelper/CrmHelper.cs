using System;
using System.Collections.ObjectModel;
using SilverlightCRMHelper.Model;

namespace SilverlightCRMHelper
{
    public static class CrmHelper
    {
        /// <summary>
        /// Runs the query and hands the callback the entities, or null when the call fails.
        /// </summary>
        public static void RetrieveMultiple(OrganizationServiceClient service, QueryBase query, Action<ObservableCollection<Entity>> callback)
        {
            EventHandler<RetrieveMultipleCompletedEventArgs> completed = null;
            completed = (sender, e) =>
            {
                // The client is shared: only this call's answer is for this callback.
                if (!ReferenceEquals(e.UserState, completed))
                    return;
                service.RetrieveMultipleCompleted -= completed;
                callback(e.Error == null ? e.Result.Entities : null);
            };
            service.RetrieveMultipleCompleted += completed;
            service.RetrieveMultipleAsync(query, completed);
        }
    }
}
