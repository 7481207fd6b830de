// Stand-in for Obnevio.RepositoryAccess.Common.TimeOfDay: the value of a Time field
// (hours, minutes, seconds; compared by value).
namespace Obnevio.RepositoryAccess.Common
{
    public struct TimeOfDay
    {
        private readonly int m_seconds;

        public TimeOfDay(int hour, int minute, int second) { m_seconds = hour * 3600 + minute * 60 + second; }

        public override string ToString() => $"{m_seconds / 3600:00}:{m_seconds / 60 % 60:00}:{m_seconds % 60:00}";
    }
}
