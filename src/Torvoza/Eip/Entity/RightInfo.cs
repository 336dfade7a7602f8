/*
 * A plain data holder for a logged-in user: number and name, organization id and name, three flags
 * and a lock date.
 */
using System;

namespace Torvoza.Eip.Entity
{
    /// <summary>
    /// 登录用户信息
    /// </summary>
    public class RightInfo
    {
        public string UserNo { get; set; }
        public string UserName { get; set; }
        public string OrganizationID { get; set; }
        public string Organization { get; set; }
        public bool IsAdmin { get; set; }
        public bool ShutOut { get; set; }
        public bool Lock { get; set; }
        public DateTime LockDate { get; set; }
    }
}
