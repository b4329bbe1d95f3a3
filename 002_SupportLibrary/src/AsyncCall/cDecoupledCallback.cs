/*
 * Decouples callers from a callback. Each Callback call that passes the Start gate enqueues its
 * argument, then fires DecouplingCallback asynchronously through the delegate's BeginInvoke. Each
 * such run dequeues at most one item and hands it to the single callback chosen by the
 * constructor. When a control is given and InvokeRequired is true, the call is marshalled onto
 * that control's thread. Start must come first, because calls made before it are dropped.
 * StopAndClearDecoupling both gates further delivery and discards items already queued.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using SupportLibrary.Delegates;

namespace SupportLibrary.AsyncCall
{
	using Control = System.Windows.Forms.Control;
	public class cDecoupledCallback
	{
		private object m_process_callback_lock = new object();
		/// <summary>
		/// Stays false until Start, so a new instance ignores every Callback call.
		/// </summary>
		private bool m_process_callback = false;
		/// <summary>
		/// With this true, DecouplingCallback serializes dequeue and delivery under
		/// m_preserve_call_order_lock so items reach the callback in enqueue order.
		/// </summary>
		private bool m_preserve_call_order = true;
		private object m_preserve_call_order_lock = new object();
		private dVoidMethod m_decoupling_callback;
		private Queue<object> m_decoupling_callback_queue = new Queue<object>();
		private Control m_gui_thread_control;
		private dVoidMethod m_void_callback;
		private dVoidMethodObject m_object_callback;
		private dVoidMethodObjectArray m_object_array_callback;

		public cDecoupledCallback(dVoidMethod callback, Control gui_thread_control = null)
		{
			// Wrapping DecouplingCallback in a delegate lets Callback start it with BeginInvoke,
			// off the caller's thread.
			m_decoupling_callback = new dVoidMethod(DecouplingCallback);
			m_gui_thread_control = gui_thread_control;

			// Exactly one of the three callback fields is set per instance; the other two remain
			// null and are skipped during delivery.
			m_void_callback = callback;
		}

		public cDecoupledCallback(dVoidMethodObject callback, Control gui_thread_control = null)
		{
			m_decoupling_callback = new dVoidMethod(DecouplingCallback);
			m_gui_thread_control = gui_thread_control;

			m_object_callback = callback;
		}

		public cDecoupledCallback(dVoidMethodObjectArray callback, Control gui_thread_control = null)
		{
			m_decoupling_callback = new dVoidMethod(DecouplingCallback);
			m_gui_thread_control = gui_thread_control;

			m_object_array_callback = callback;
		}

		public void Start()
		{
			lock (m_process_callback_lock)
			{
				m_process_callback = true;
			}
		}

		public void StopAndClearDecoupling()
		{
			lock (m_process_callback_lock)
			{
				m_process_callback = false;
			}

			// The queue object itself is the lock guarding it; every enqueue and dequeue takes the
			// same lock.
			lock (m_decoupling_callback_queue)
			{
				m_decoupling_callback_queue.Clear();
			}
		}

		public void Callback()
		{
			lock (m_process_callback_lock)
			{
				// The gate is checked before enqueueing, so a call made while stopped leaves
				// nothing behind for a later Start.
				if (m_process_callback == false) return;
			}
			
			lock (m_decoupling_callback_queue)
			{
				m_decoupling_callback_queue.Enqueue(null);
			}

			// One asynchronous run per enqueued item; a run that finds the queue already cleared
			// does nothing.
			m_decoupling_callback?.BeginInvoke(null, null);
		}

		public void Callback(object o)
		{
			lock (m_process_callback_lock)
			{
				if (m_process_callback == false) return;
			}

			lock (m_decoupling_callback_queue)
			{
				m_decoupling_callback_queue.Enqueue(o);
			}

			m_decoupling_callback?.BeginInvoke(null, null);
		}

		public void Callback(object [] o)
		{
			lock (m_process_callback_lock)
			{
				if (m_process_callback == false) return;
			}

			lock (m_decoupling_callback_queue)
			{
				m_decoupling_callback_queue.Enqueue(o); 
			}

			m_decoupling_callback?.BeginInvoke(null, null);
		}

		private void DecouplingCallback()
		{
			// Placeholder only, replaced when an item is dequeued; local_object_available records
			// whether that happened.
			var local_object = new object();
			var local_object_available = false;

			if (m_preserve_call_order == true)
			{
				// Holding this lock across both dequeue and delivery keeps concurrent runs from
				// overtaking each other.
				lock (m_preserve_call_order_lock)
				{
					lock (m_decoupling_callback_queue)
					{
						if (m_decoupling_callback_queue.Count > 0)
						{
							local_object = m_decoupling_callback_queue.Dequeue();
							local_object_available = true;
						}
					}

					if(local_object_available == true)
					{
						lock (m_process_callback_lock)
						{
							// Rechecked after dequeueing, so a stop between trigger and run drops
							// this item without delivering it.
							if (m_process_callback == false) return;
						}

						var invoke_required = false;
						if (m_gui_thread_control != null) invoke_required = m_gui_thread_control.InvokeRequired;
						if (invoke_required)
						{
							try
							{
								if (m_void_callback != null)
								{
									// Control.Invoke blocks this worker until the callback has
									// finished on the control's thread, keeping the order lock
									// held meanwhile.
									m_gui_thread_control?.Invoke(m_void_callback);
								}
								if (m_object_callback != null)
								{
									m_gui_thread_control?.Invoke(m_object_callback, new object[] { local_object });
								}
								if (m_object_array_callback != null)
								{
									if (local_object != null)
									{
										// Only a value whose exact type is object[] is forwarded;
										// a string[] or a single object is silently skipped. Null
										// is forwarded as a null array.
										if (local_object.GetType() == typeof(object[]))
											m_gui_thread_control?.Invoke(m_object_array_callback, new object[] { (object[])local_object });
									}
									else m_gui_thread_control?.Invoke(m_object_array_callback, new object[] { (object[])local_object });
								}
							}
							catch { }
						}
						else
						{
							// No control, or already on its thread: the callback runs directly on
							// the asynchronous worker.
							m_void_callback?.Invoke();
							m_object_callback?.Invoke(local_object);
							if (m_object_array_callback != null)
							{
								if (local_object != null)
								{
									if (local_object.GetType() == typeof(object[])) 
										m_object_array_callback.Invoke((object[])local_object);
								}
								else m_object_array_callback.Invoke((object[])local_object);
							}
						}
					}
				}
			}
			else
			{
				// The same dequeue-and-deliver steps as above but without the order lock, so
				// concurrent runs may deliver out of order.
				lock (m_decoupling_callback_queue)
				{
					if (m_decoupling_callback_queue.Count > 0)
					{
						local_object = m_decoupling_callback_queue.Dequeue();
						local_object_available = true;
					}
				}

				if (local_object_available == true)
				{
					lock (m_process_callback_lock)
					{
						if (m_process_callback == false) return;
					}

					var invoke_required = false;
					if (m_gui_thread_control != null) invoke_required = m_gui_thread_control.InvokeRequired;
					if (invoke_required)
					{
						try
						{
							if (m_void_callback != null)
							{
								m_gui_thread_control?.Invoke(m_void_callback);
							}
							if (m_object_callback != null)
							{
								m_gui_thread_control?.Invoke(m_object_callback, new object[] { local_object });
							}
							if (m_object_array_callback != null)
							{
								if (local_object != null)
								{
									if (local_object.GetType() == typeof(object[]))
										m_gui_thread_control?.Invoke(m_object_array_callback, new object[] { (object[])local_object });
								}
								else m_gui_thread_control?.Invoke(m_object_array_callback, new object[] { (object[])local_object });
							}
						}
						catch { }
					}
					else
					{
						m_void_callback?.Invoke();
						m_object_callback?.Invoke(local_object);
						if (m_object_array_callback != null)
						{
							if (local_object != null)
							{
								if (local_object.GetType() == typeof(object[]))
									m_object_array_callback.Invoke((object[])local_object);
							}
							else m_object_array_callback.Invoke((object[])local_object);
						}
					}
				}
			}
		}
	}
}
