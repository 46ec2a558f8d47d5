/*
 * Keeps one user in a static field shared by all instances; when none is set, a fresh empty user
 * is returned but not stored.
 */
using QuaveRia.Core.Contracts;

namespace QuaveRia.Core.Impls
{
    public class CurrentUserManager : ICurrentUserManager
    {
        private static CurrentUser _currentUser;

        public CurrentUser GetCurrentUser()
        {
            return _currentUser ?? new CurrentUser();
        }

        public void SetCurrentUser(CurrentUser currentUser)
        {
            _currentUser = currentUser;
        }
    }
}
