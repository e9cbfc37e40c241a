/*
 * Submits an edit session with PluginContext.Credentials, using PluginContext.Operations unless
 * another operation service is given.
 */
using Resto.Front.Api;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;

namespace Plugin.AutoClosing.App.Extensions
{
    public static class EditSessionExtensions
    {
        public static ISubmittedEntities SubmitChanges(this IEditSession editSession, IOperationService operationService = null)
        {
            try
            {
                // A ConstraintViolationException is logged and yields null, so callers must check
                // the result; other exceptions propagate.
                return (operationService ?? PluginContext.Operations).SubmitChanges(editSession, PluginContext.Credentials);
            }
            catch (ConstraintViolationException ex)
            {
                PluginContext.Logger.ErrorFormat("Failed to apply changes from session: {0}", ex.Message);
                return null;
            }
        }
    }
}
