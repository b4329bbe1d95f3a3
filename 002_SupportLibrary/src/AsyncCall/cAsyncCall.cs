/*
 * Runs a delegate of one of four shapes asynchronously through the delegate's own BeginInvoke,
 * then collects its completion and result. A static BeginInvoke builds an instance whose
 * constructor stores the delegate and its arguments. The constructor also sets the index tag for
 * the delegate's shape and starts the call at once. WaitOne blocks on the call's wait handle, and
 * the static EndInvoke uses the same tag to pick the matching EndInvoke. A null delegate starts
 * nothing and leaves the handle unset, so WaitOne returns false and EndInvoke returns null.
 */
using System;

using SupportLibrary.Delegates;

namespace SupportLibrary.AsyncCall
{
    public class cAsyncCall
    {
        private dVoidMethod m_void_method = null;
        private dVoidMethodObject m_void_method_object = null;
        private dObjectMethodObject m_object_method_object = null;
        private dVoidMethodObjectArray m_void_method_object_array = null;

        private object m_arg = null;
        private object[] m_arg_array = null;
        private object m_result = null;

        /// <summary>
        /// Tag for the live delegate field: 0 takes no arguments, 1 takes one object, 2 takes one
        /// object and returns an object, 3 takes an object array. Only the field for this tag is
        /// set.
        /// </summary>
        private int index = 0;

        /// <summary>
        /// Handle of the running call. It stays null when the delegate passed in was null.
        /// </summary>
        private IAsyncResult m_ar = null;

        private cAsyncCall(dVoidMethod method)
        {
            m_result = null;
            m_void_method = method;
            index = 0;
            StartInvoke();
        }

        private cAsyncCall(dVoidMethodObject method, object arg)
        {
            m_result = null; 
            m_void_method_object = method;
            m_arg = arg;
            index = 1;
            StartInvoke();
        }

        private cAsyncCall(dObjectMethodObject method, object arg)
        {
            m_result = null;
            m_object_method_object = method;
            m_arg = arg;
            index = 2;
            StartInvoke();
        }

        private cAsyncCall(dVoidMethodObjectArray method, object[] arg)
        {
            m_result = null;
            m_void_method_object_array = method;
            m_arg_array = arg;
            index = 3;
            StartInvoke();
        }

        /// <summary>
        /// Starts the call for the delegate chosen by index, with no callback or state object. It
        /// needs the fields already set, which is why each constructor calls it last.
        /// </summary>
        private void StartInvoke()
        {
            m_ar = null;
            switch (index)
            {
                default:
                    {

                    }
                    break;
                case 0:
                    {
                        if (m_void_method != null)
                        {
                            m_ar = m_void_method.BeginInvoke(null, null);
                        }
                    }
                    break;
                case 1:
                    {
                        if (m_void_method_object != null)
                        {
                            m_ar = m_void_method_object.BeginInvoke(m_arg, null, null);
                        }
                    }
                    break;
                case 2:
                    {
                        if (m_object_method_object != null)
                        {
                            m_ar = m_object_method_object.BeginInvoke(m_arg, null, null);
                        }
                    }
                    break;
                case 3:
                    {
                        if (m_void_method_object_array != null)
                        {
                            m_ar = m_void_method_object_array.BeginInvoke(m_arg_array, null, null);
                        }
                    }
                    break;
            }
        }

        public static cAsyncCall BeginInvoke(dVoidMethod method)
        {
            return new cAsyncCall(method);
        }

        public static cAsyncCall BeginInvoke(dVoidMethodObject method, object arg)
        {
            return new cAsyncCall(method, arg);
        }

        public static cAsyncCall BeginInvoke(dObjectMethodObject method, object arg)
        {
            return new cAsyncCall(method, arg);
        }

        public static cAsyncCall BeginInvoke(dVoidMethodObjectArray method, object[] arg_array)
        {
            return new cAsyncCall(method, arg_array);
        }

        /// <summary>
        /// Blocks until the call ends and rethrows any exception it raised. Only the
        /// object-returning delegate yields a result; the others return null. Calling it twice on
        /// one instance throws from the delegate's EndInvoke. The wait handle of a call that ended
        /// without an exception is closed here, so WaitOne belongs before it.
        /// </summary>
        public static object EndInvoke(cAsyncCall async)
        {
            if (async != null && async.m_ar != null)
            {
                async.m_result = null;
                switch (async.index)
                {
                    default:
                        {

                        }
                        break;
                    case 0:
                        {
                            async.m_void_method.EndInvoke(async.m_ar);
                        }
                        break;
                    case 1:
                        {
                            async.m_void_method_object.EndInvoke(async.m_ar);
                        }
                        break;
                    case 2:
                        {
                            async.m_result = async.m_object_method_object.EndInvoke(async.m_ar);
                        }
                        break;
                    case 3:
                        {
                            async.m_void_method_object_array.EndInvoke(async.m_ar);
                        }
                        break;
                }  
                async.m_ar.AsyncWaitHandle.Close();
                return async.m_result;
            }
            return null;
        }

        /// <summary>
        /// Blocks with no timeout until the call finishes, then reports IsCompleted, which is true
        /// at that point.
        /// </summary>
        public bool WaitOne()
        {
            if (m_ar != null)
            {
                m_ar.AsyncWaitHandle.WaitOne();
                return m_ar.IsCompleted;
            }
            return false;
        }

        /// <summary>
        /// Waits at most the given number of milliseconds and returns whether the call has
        /// finished. A timeout returns false while the call keeps running, so a later EndInvoke
        /// still blocks until the call ends.
        /// </summary>
        public bool WaitOne(int milliseconds)
        {
            if (m_ar != null)
            {
                m_ar.AsyncWaitHandle.WaitOne(milliseconds, false);
                return m_ar.IsCompleted;
            }
            return false;
        }
    }
}
