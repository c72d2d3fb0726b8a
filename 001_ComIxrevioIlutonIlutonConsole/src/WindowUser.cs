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
                    // The SID is stored before translation. If the account cannot be resolved, the
                    // new SID stays while LogonName keeps its earlier value.
                    sid = value;
                    LogonName = new SecurityIdentifier(SID).Translate(typeof(NTAccount)).Value;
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
