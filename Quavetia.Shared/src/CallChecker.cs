using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security;

namespace Quavetia.Shared
{
    /// <summary>
    /// Verifies that the code calling into this assembly comes from a Quavetia assembly.
    /// </summary>
    public static class CallChecker
    {
        /// <summary>
        /// Throws a SecurityException unless the first caller outside this assembly carries the
        /// same public key as this assembly.
        /// </summary>
        public static void CheckCallerIsQuavetia()
        {
            Assembly own = typeof(CallChecker).Assembly;
            foreach (StackFrame frame in new StackTrace().GetFrames())
            {
                Assembly caller = frame.GetMethod().DeclaringType?.Assembly;
                if (caller == null || caller == own) continue;
                byte[] key = caller.GetName().GetPublicKey() ?? new byte[0];
                if (!key.SequenceEqual(own.GetName().GetPublicKey() ?? new byte[0]))
                    throw new SecurityException("Assembly " + caller.GetName().Name + " is not allowed to read the Quavetia license.");
                return;
            }
        }
    }
}
