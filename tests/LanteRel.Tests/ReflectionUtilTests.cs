/*
 * Exercises the InvokeMethod and GetPrivateField extensions on a small pair of classes with
 * private members, covering a successful call or read and the InvalidOperationException thrown
 * when a member can't be found.
 */
using System;
using LanteRel.Utils;
using Xunit;

namespace LanteRel.Tests
{
    public class ReflectionUtilTests
    {
        class Base
        {
            private int secret = 7;
        }

        class Derived : Base
        {
            private int count = 5;

            private string Repeat(string text, int times) => string.Concat(System.Linq.Enumerable.Repeat(text, times));
        }

        [Fact]
        public void InvokeMethodCallsAPrivateMethodByName()
        {
            var target = new Derived();
            Assert.Equal("abab", target.InvokeMethod("Repeat", "ab", 2));
            var missing = Assert.Throws<InvalidOperationException>(() => target.InvokeMethod("Missing"));
            Assert.Contains("Missing", missing.Message);
        }

        [Fact]
        public void GetPrivateFieldReadsThroughTheGivenType()
        {
            var target = new Derived();
            Assert.Equal(5, target.GetPrivateField<int>("count"));
            Assert.Equal(7, target.GetPrivateField<int>("secret", typeof(Base)));
            // Without typeof(Base), the lookup runs on Derived, and reflection on Derived does not
            // see the base class's private secret, so it throws.
            Assert.Throws<InvalidOperationException>(() => target.GetPrivateField<int>("secret"));
        }
    }
}
