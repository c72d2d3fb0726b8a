/*
 * Copies the fields of an existing tag license into a user record, then attaches a Windows SID and
 * optional password bytes. Assigning the SID resolves its account name. Clone goes back through
 * the constructor, so the password array is copied again.
 */
using System.Security.Principal;

namespace Com.Ixrevio.Iluton.IlutonConsole
{
    public class IlutonUser : IlutonTagLicense
    {
        private string sid { get; set; }
        
        public string SID
        {
            get => sid;
            set
            {

                sid = value;
                // The SID is stored before translation, so if Translate throws, SID holds the new
                // value while LogonName keeps its old one.
                if (!string.IsNullOrEmpty(sid))
                    LogonName =  new SecurityIdentifier(sid).Translate(typeof(NTAccount)).Value;

            }
        }
        public string LogonName { get; private set; }
        public byte[] Password { get; set; }

        internal IlutonUser(IlutonTagLicense t, string sid, byte[] password = null)
        {
            Address = t.Address;
            TagID = t.TagID;
            Email = t.Email;
            EndDate = t.EndDate;
            StartDate = t.StartDate;
            Name = t.Name;
            Note = t.Note;

            SID = sid;
            
            // A null or empty password leaves Password null.
            if (password != null && password.Length > 0)
                Password = (byte[])password.Clone();
        }

        internal IlutonUser Clone()
        {
            return new IlutonUser(this, SID, Password);
        }
        
    }
}
