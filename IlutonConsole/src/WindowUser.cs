using System;
using System.Security.Principal;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    public class WindowUser
    {
        private string sid { get; set; }

        public string SID
        {
            get
            {
                return sid;
            }
            set
            {
                if (RegexContanst.SID.IsMatch(value))
                {
                    // The account is translated before the SID is stored. If it cannot be resolved,
                    // both keep their earlier values.
                    LogonName = new SecurityIdentifier(value).Translate(typeof(NTAccount)).Value;
                    sid = value;
                }
                else
                {
                    throw new FormatException("SID is wrong");
                }
            }
        }

        public string LogonName { get; private set; }
    }
}
