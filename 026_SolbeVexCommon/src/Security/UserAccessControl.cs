using System.Security.Principal;

namespace SolbeVex.Common.Security
{
    /// <summary>
    /// Windows User Account Control: whether this process runs with administrator rights.
    /// </summary>
    public static class UserAccessControl
    {
        public static bool IsElevated()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
