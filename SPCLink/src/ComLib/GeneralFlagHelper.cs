/*
 * Treats an enum value as an int bit mask so that single flags can be cleared, tested, set and
 * unset, by boxing the value to object and unboxing it as int. T must be an enum whose underlying
 * type is int; any other struct makes the unboxing cast throw InvalidCastException.
 */
using System;

namespace ComLib
{
    public static class GeneralFlagHelper
    {
        public static void Reset<T>(ref T flags) where T: struct
        {
            flags = (T)((Object)0);

            return;
        }

        public static Boolean IsSet<T>(T flags, T flag) where T: struct
        {
            int flagsint = (int)((Object)flags);
            int flagint = (int)((Object)flag);

            // True when any bit of flag is present, not only when all of them are.
            return (flagsint & flagint) != 0;
        }

        public static void Set<T>(ref T flags, T flag) where T: struct
        {
            int flagsint = (int)((Object)flags);
            int flagint = (int)((Object)flag);

            flags = (T)((Object)((flagsint | flagint)));

            return;
        }

        public static void Unset<T>(ref T flags, T flag) where T : struct
        {
            int flagsint = (int)((Object)flags);
            int flagint = (int)((Object)flag);

            // Example: flags 3 (bits 1 and 2) with flag 2 gives 3 & ~2 = 1.
            flags = (T)((Object)((flagsint & ~flagint)));

            return;
        }
    }
}
