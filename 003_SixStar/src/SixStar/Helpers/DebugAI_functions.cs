/*
 * Debug helpers: one lists a ped's active tasks as text, and the other is a small ID type numbered
 * from a static counter.
 */
using GTA;

namespace SixStar.Helpers
{
    public static class DebugFunc
    {
        /// <summary>
        /// Tests task type values 0 through 530 and returns the active ones' names, one per line,
        /// or an empty string when none are active.
        /// </summary>
        public static string PrintAllTasks(Ped ped)
        {
            string tasks = "";

            for (int i = 0; i < 531; i++)
            {
                TaskType taskType = (TaskType)i;
                if (ped.IsTaskActive(taskType))
                    tasks += $"{taskType.ToString()}\n";
            }

            return tasks;
        }

    }

    /// <summary>
    /// IDs come from a static counter shared by all values. Create returns 1, 2, 3 and so on, while
    /// default(GUID) has ID 0. ToString pads to six digits, so 42 prints as "000042".
    /// </summary>
    public struct GUID
    {
        public long ID { get; private set; }

        static long Counter;

        GUID(long counter)
        {
            ID = counter;
        }

        public static GUID Create() => new GUID(Counter = Counter + 1);

        public static bool operator ==(GUID left, GUID right) => left.Equals(right);

        public static bool operator !=(GUID left, GUID right) => !left.Equals(right);

        public override bool Equals(object obj) => obj is GUID && ID == ((GUID)obj).ID;

        public override int GetHashCode() => ID.GetHashCode();

        public override string ToString() => ID.ToString("D6");
    }
}
