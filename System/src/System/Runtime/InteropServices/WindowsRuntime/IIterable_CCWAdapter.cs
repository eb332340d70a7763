/*
 * Lets Windows Runtime callers iterate a managed IEnumerable<T>: First wraps a new enumerator from
 * the sequence in an iterator adapter and returns it.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation.Collections;

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class IIterable_CCWAdapter
    {
        public static IIterator<T> First<T>(IEnumerable<T> _this)
        {
            return new IIteratorOfT_PrivateCCWAdapter<T>(_this.GetEnumerator());
        }
    }
}
