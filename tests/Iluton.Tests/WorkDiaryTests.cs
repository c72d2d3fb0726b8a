/*
 * These tests write work time into a throwaway diary file and read it back per day and per user
 * SID. Each test gets its own file, which Dispose deletes, and work is recorded between a Start
 * and a Stop call.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Com.Ixrevio.Iluton;
using Ilutonconsole;
using Xunit;

namespace Iluton.Tests
{
    public class WorkDiaryTests : IDisposable
    {
        private readonly string file = Path.Combine(Path.GetTempPath(), "iluton-" + Guid.NewGuid().ToString("N") + ".db");
        private static readonly SecurityIdentifier First = new SecurityIdentifier("S-1-5-21-1111-2222-3333-1001");
        private static readonly SecurityIdentifier Second = new SecurityIdentifier("S-1-5-21-1111-2222-3333-1002");

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>
        /// Each call builds a license with a random positive TagID and opens the diary in this
        /// test's file.
        /// </summary>
        private IlutonWorkDiaryWriting Diary() =>
            IlutonWorkDiaryWriting.GetInstance(new IlutonTagLicense { TagID = new Random().Next(1, int.MaxValue), Name = "Card", Email = "card@example.com" }, file);

        [Fact]
        public void StartThenStopGivesTheDaysRowWithTheWorkedTime()
        {
            var diary = Diary();
            diary.Start(First, diary.ID);
            diary.Stop();
            diary.Start(First, diary.ID);
            diary.Stop();

            var row = Assert.Single(diary.GetWorkDiaries(DateTime.Now, First));
            Assert.Equal(diary.ID, row.ID);
            Assert.Equal(DateTime.Today, row.Date);
            Assert.Equal(IlutonWorkDiaryWriting.SLOTS_PER_DAY, row.Data.Length);
            Assert.Equal(row.Data.Count(b => b == 1) * 4.0, row.WorkingTime);
            // The two short runs are expected to mark one 4-second slot, or two if they cross a
            // slot boundary, giving 4 or 8.
            Assert.InRange(row.WorkingTime, 4, 8);
            // The slot index is seconds since midnight divided by 4, so 10:00:00 gives 36000 / 4 =
            // 9000.
            Assert.Equal(1, row.Data[(int)(DateTime.Now - DateTime.Today).TotalSeconds / 4]);
            Assert.Empty(diary.GetWorkDiaries(DateTime.Now.AddDays(-1), First));
        }

        [Fact]
        public void AnotherUsersTimeStaysOutOfTheDiary()
        {
            var diary = Diary();
            Assert.Empty(diary.GetWorkDiaries(DateTime.Now, First));
            diary.Start(Second, diary.ID);
            diary.Stop();
            // Rows are kept apart by SID.
            Assert.Empty(diary.GetWorkDiaries(DateTime.Now, First));
            Assert.Single(diary.GetWorkDiaries(DateTime.Now, Second));
        }
    }
}
