namespace Ilutonconsole {

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Principal;
    using Com.Ixrevio.Iluton;

    /// <summary>
    /// The console's work diary: while a card keeps the PC unlocked (Start) until it leaves or the PC
    /// locks (Stop), the time is marked as worked. Rows live in the library's database as
    /// WorkDiarySerializable, one per card ID, user (UserAccount holds the SID) and day:
    /// Data has one byte per 4 seconds of the day (21600), 1 where worked; UnLockTime is the second of
    /// the day of the first Start, LockTime the second of the day of the last Stop, WorkingTime the
    /// seconds worked and NotWorkTime the seconds between the two that were not worked.
    /// </summary>
    public class IlutonWorkDiaryWriting {

        private static IlutonLogger logger = IlutonLogger.GetLogger("IlutonWorkDiaryWriting");
        public const int SECONDS_PER_SLOT = 4;
        public const int SLOTS_PER_DAY = 24 * 60 * 60 / SECONDS_PER_SLOT;

        private static readonly Dictionary<long, IlutonWorkDiaryWriting> instances = new Dictionary<long, IlutonWorkDiaryWriting>();

        private readonly IlutonTagLicense tag;
        private readonly SQLiteEnumerator db;
        private SecurityIdentifier sid;
        private long cardId;
        private DateTime? started;

        public long ID { get => tag.TagID; }

        private IlutonWorkDiaryWriting(IlutonTagLicense tag, string source) {
            this.tag = tag;
            db = new SQLiteEnumerator(source);
        }

        /// <summary>
        /// One diary per card; source is the database file, the library's data.db when null.
        /// </summary>
        public static IlutonWorkDiaryWriting GetInstance(IlutonTagLicense tag, string source = null) {
            lock (instances) {
                if (!instances.TryGetValue(tag.TagID, out var diary)) {
                    diary = new IlutonWorkDiaryWriting(tag, source);
                    instances.Add(tag.TagID, diary);
                }
                return diary;
            }
        }

        public void Start(SecurityIdentifier sid, long id) {
            lock (this) {
                Stop();
                this.sid = sid;
                cardId = id;
                started = DateTime.Now;
            }
        }

        public void Stop() {
            lock (this) {
                if (started == null) return;
                DateTime from = started.Value, to = DateTime.Now;
                started = null;
                for (DateTime day = from.Date; day <= to.Date; day = day.AddDays(1)) {
                    Write(day, from > day ? from : day, to < day.AddDays(1) ? to : day.AddDays(1).AddTicks(-1));
                }
            }
        }

        public List<WorkDiarySerializable> GetWorkDiaries(DateTime day, SecurityIdentifier sid) {
            if (!db.IsCreated<WorkDiarySerializable>()) return new List<WorkDiarySerializable>();
            return db.Where<WorkDiarySerializable>(w => w.UserAccount == sid.Value && w.Date == day.Date) ?? new List<WorkDiarySerializable>();
        }

        /// <summary>
        /// Marks the slots from..to of one day as worked in that day's row.
        /// </summary>
        private void Write(DateTime day, DateTime from, DateTime to) {
            try {
                if (!db.IsCreated<WorkDiarySerializable>()) db.Create<WorkDiarySerializable>();
                string user = sid.Value;
                var row = db.FirstOrDefault<WorkDiarySerializable>(w => w.ID == cardId && w.UserAccount == user && w.Date == day);
                bool isNew = row == null;
                if (isNew) {
                    row = new WorkDiarySerializable {
                        ID = cardId, UserAccount = user, Date = day, Email = tag.Email ?? "", Name = tag.Name ?? "", Note = tag.Note,
                        Data = new byte[SLOTS_PER_DAY], UnLockTime = (from - day).TotalSeconds
                    };
                }
                var data = row.Data;
                int first = (int)((from - day).TotalSeconds / SECONDS_PER_SLOT), last = (int)((to - day).TotalSeconds / SECONDS_PER_SLOT);
                for (int slot = first; slot <= last; slot++) data[slot] = 1;

                double unlockTime = Math.Min(row.UnLockTime, (from - day).TotalSeconds);
                double lockTime = Math.Max(row.LockTime, (to - day).TotalSeconds);
                double workingTime = data.Count(b => b != 0) * SECONDS_PER_SLOT;
                double notWorkTime = Math.Max(0, lockTime - unlockTime - workingTime);
                if (isNew) {
                    row.LockTime = lockTime;
                    row.WorkingTime = workingTime;
                    row.NotWorkTime = notWorkTime;
                    db.Insert(row);
                } else {
                    db.Update<WorkDiarySerializable>(w => w.ID == cardId && w.UserAccount == user && w.Date == day, w => {
                        w.Data = data;
                        w.UnLockTime = unlockTime;
                        w.LockTime = lockTime;
                        w.WorkingTime = workingTime;
                        w.NotWorkTime = notWorkTime;
                    });
                }
            }
            catch (Exception ex) {
                logger.Error(ex.ToString());
            }
        }
    }
}
