/*
 * Lets managed code call SelectGroupStyleCore on a Windows Runtime object that implements
 * IGroupStyleSelectorOverrides. DispatchClass is the managed base for such COM-backed objects, and
 * its explicit interface method forwards to StubClass. StubClass converts the group argument to an
 * IInspectable pointer and makes the COM call at vtable slot 6. It then turns the returned
 * interface pointer into a GroupStyle and releases both native pointers.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices.WindowsRuntime;
using global::Windows.UI.Xaml;
using global::Windows.UI.Xaml.Controls.Primitives;
using global::System;
using global::System.Runtime;
using global::System.Runtime.InteropServices;
using global::System.Runtime.CompilerServices;
using global::System.Collections;
using global::System.Collections.Generic;
using global::System.ComponentModel;
using global::System.Diagnostics;
using global::System.Windows.Input;
using global::Windows.Foundation;
using global::Windows.Foundation.Collections;
using global::Windows.UI.Xaml.Automation;
using global::Windows.UI.Xaml.Automation.Peers;
using global::Windows.UI.Xaml.Controls;
using global::Windows.UI.Xaml.Interop;
using global::Windows.UI.Xaml.Markup;
using global::Windows.UI.Xaml.Media;
using global::Windows.UI.Xaml.Media.Animation;
using global::Windows.UI.Xaml.Navigation;
using global::Windows.UI.Xaml.Resources;
using global::Windows.UI.Xaml.Shapes;
using global::Windows.System;
using global::Windows.UI.Popups;


namespace Windows.UI.Xaml.Controls
{
    public static class IGroupStyleSelectorOverrides__Impl
    {
        [global::System.Runtime.CompilerServices.DependencyReductionConditionallyDependentAttribute(typeof(IGroupStyleSelectorOverrides))]
        public struct Vtbl
        {
            /// <summary>
            /// StubClass passes the literal 6 rather than this constant, so the two values must be
            /// changed together.
            /// </summary>
            internal const Int32 idx_SelectGroupStyleCore = 6;
        }
        [global::System.Runtime.CompilerServices.DependencyReductionConditionallyDependentAttribute(typeof(IGroupStyleSelectorOverrides))]
        public abstract class DispatchClass: global::System.__ComObject, IGroupStyleSelectorOverrides
        {
            [McgGeneratedMarshallingCode]
            unsafe GroupStyle global::Windows.UI.Xaml.Controls.IGroupStyleSelectorOverrides.SelectGroupStyleCore(object group, uint level)
            {
                GroupStyle __retval = Windows.UI.Xaml.Controls.IGroupStyleSelectorOverrides__Impl.StubClass.SelectGroupStyleCore(this, group, level);
                return __retval;
            }   

            protected DispatchClass()
            {
            }
        }

        public static class StubClass
        {
            [McgGeneratedMarshallingCode]
            public static unsafe GroupStyle SelectGroupStyleCore(global::System.__ComObject __this, object group, uint level)
            {
                // Both pointers start as null so that the finally block can release them even if
                // marshalling or the call throws before they are assigned.
                global::System.Runtime.InteropServices.__vtable_IInspectable* __group = null;
                Windows.UI.Xaml.Controls.IGroupStyle__Impl.Vtbl** __retval = null;
                try
                {
                    // This IInspectable pointer for group belongs to this method, which releases
                    // it in finally.
                    __group = (global::System.Runtime.InteropServices.__vtable_IInspectable*)(void*)(global::System.IntPtr)global::System.Runtime.InteropServices.McgMarshal.ObjectToIInspectable(group);
                    
                    __retval = null;
                    // The arguments are the object, the interface type handle, slot 6, the group
                    // pointer, the level, and the address where the callee writes the returned
                    // GroupStyle pointer.
                    McgInterop.ComCallHelpers.ComCall__HRESULT(__this, typeof(Windows.UI.Xaml.Controls.IGroupStyleSelectorOverrides).TypeHandle, 6, (void*)__group, level, (void*)&__retval);
                    
                    // This wraps the returned native pointer as a managed GroupStyle, and the
                    // reference returned by the call is still released in finally.
                    GroupStyle __managed__retval = (GroupStyle)global::System.Runtime.InteropServices.McgModuleManager.ComInterfaceToObject((global::System.IntPtr)__retval, typeof(GroupStyle).TypeHandle);
                    
                    
                    
                    return __managed__retval;
                }
                finally
                {
                    // This block runs on both success and exception, so the references held for
                    // the argument and the result are released on every path.
                    global::System.Runtime.InteropServices.McgMarshal.ComSafeRelease((global::System.IntPtr)__group);
                    global::System.Runtime.InteropServices.McgMarshal.ComSafeRelease((global::System.IntPtr)__retval);
                    
                }
            }
            
        }
    }
}
#pragma warning restore 108, 109
