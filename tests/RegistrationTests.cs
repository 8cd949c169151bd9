/*
 * Finds the control's COM unregister function by reflection, runs it on a CLSID key seeded
 * beforehand, and checks the key is gone from HKEY_CLASSES_ROOT.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using NetWrappers;
using Xunit;

namespace NetWrappers.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// Unregisters the control as regasm /u does and checks that its CLSID key is gone.
        /// </summary>
        [Fact]
        public void UnregisterRemovesTheClsidKey()
        {
            var keyname = @"CLSID\{92258CC5-8F53-4F90-8343-5B5384094325}";
            // The Control subkey makes the key non-empty, so the test passes only if the whole
            // tree is removed.
            Registry.ClassesRoot.CreateSubKey(keyname).CreateSubKey("Control").Close();
            // Single throws unless exactly one method carries the attribute.
            var unregister = typeof(WrapperControl)
                .GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.IsDefined(typeof(ComUnregisterFunctionAttribute), false));

            unregister.Invoke(null, new object[] { typeof(WrapperControl) });

            Assert.Null(Registry.ClassesRoot.OpenSubKey(keyname));
        }
    }
}
