using System.Reflection;
using Quavetia.Shared;

namespace Quavetia.Tests
{
    /// <summary>
    /// Seats the blank licence that QuavetiaLicense builds itself where GetCurrentLicense finds it,
    /// so that tests run behind the licence check. Tests only.
    /// </summary>
    public static class License
    {
        static FieldInfo Field = typeof(QuavetiaLicense).GetField("currentLicense", BindingFlags.NonPublic | BindingFlags.Static);

        public static void SeatBlank() { Field.SetValue(null, new QuavetiaLicense()); }

        public static void Clear() { Field.SetValue(null, null); }
    }
}
