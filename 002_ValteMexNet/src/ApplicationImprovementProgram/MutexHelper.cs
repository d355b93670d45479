using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ValteMex.Net.ApplicationImprovementProgram
{
    /// <summary>
    /// Adjusts the rights on the shared named mutexes so processes running under other accounts can
    /// open and wait on them.
    /// </summary>
    class MutexHelper
    {
        public static void CheckAccessToMutex(Mutex mtx)
        {
            try
            {
                MutexSecurity mSec = mtx.GetAccessControl();
                AuthorizationRuleCollection mAcl = mSec.GetAccessRules(true, true, typeof(SecurityIdentifier));
                // Only the first rule is examined; rights are rewritten when that rule grants
                // FullControl or when there are no rules at all.
                if (mAcl.Count > 0)
                {
                    MutexAccessRule mtxA = (MutexAccessRule)mAcl[0];

                    if (mtxA.MutexRights == MutexRights.FullControl)  // worst case
                    {
                        SetMutexRights(mtx);
                    }
                }
                else
                {
                    SetMutexRights(mtx);
                }
            }
            catch
            {
                // do nothing.  It was worth a try, plenty of other items to check
            }
        }

        /// <summary>
        /// changes the security on the specified mutex object to give everyone modify, synchronize and read-permission rights
        /// </summary>
        /// <param name="mtx">mutex on which to set the security access rules</param>
        private static void SetMutexRights(Mutex mtx)
        {
            SecurityIdentifier everyoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
            MutexAccessRule mtxAccess = new MutexAccessRule(everyoneSID,
                                    MutexRights.Modify | MutexRights.Synchronize | MutexRights.ReadPermissions, 
                                    AccessControlType.Allow);

            // A new MutexSecurity replaces the whole access list, not just adds to it, so the
            // Everyone rule becomes the only explicit rule.
            MutexSecurity mtxSec = new MutexSecurity();
            mtxSec.AddAccessRule(mtxAccess);

            mtx.SetAccessControl(mtxSec);
        }
    }
}
