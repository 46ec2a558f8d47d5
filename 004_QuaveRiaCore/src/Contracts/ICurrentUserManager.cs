/*
 * A getter and setter pair for the CurrentUser type from the Impls namespace.
 */
using QuaveRia.Core.Impls;

namespace QuaveRia.Core.Contracts
{
    public interface ICurrentUserManager
    {
        CurrentUser GetCurrentUser();
        void SetCurrentUser(CurrentUser currentUser);
    }
}
