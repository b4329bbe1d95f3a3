/*
 * Builds threads that are configured but not started, applying each setting only when a value is
 * given. Create_InvariantCulture and Create both funnel into Create_Culture. Create by default
 * copies the caller's CurrentCulture into the new thread. SetCurrentThreadToInvarianteCulture
 * switches the calling thread itself.
 */
using System.Globalization;

namespace SupportLibrary.Threading
{
	public static class cThread
	{
		public static void SetCurrentThreadToInvarianteCulture()
		{
			System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
			System.Threading.Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InvariantCulture;
		}

		public static System.Threading.Thread Create_Culture(System.Threading.ThreadStart start, bool? background, System.Threading.ThreadPriority? priority = null, string name = null, CultureInfo culture = null)
		{
			System.Threading.Thread t = new System.Threading.Thread(start);
			// A null flag leaves the thread's default foreground setting.
			if (background != null)
			{
				t.IsBackground = background.Value;
			}
			if (priority != null)
			{
				t.Priority = priority.Value;
			}
			if (name != null)
			{
				t.Name = name;
			}
			if (culture != null)
			{
				t.CurrentCulture = culture;
				t.CurrentUICulture = culture;
			}

			return (t);
		}

		public static System.Threading.Thread Create_InvariantCulture(System.Threading.ThreadStart start, bool? background, System.Threading.ThreadPriority? priority = null, string name = null)
		{
			return (Create_Culture(start, background, priority, name, System.Globalization.CultureInfo.InvariantCulture));
		}

		public static System.Threading.Thread Create(System.Threading.ThreadStart start, bool? background, System.Threading.ThreadPriority? priority = null, string name = null, bool derive_culture = true)
		{
			if (derive_culture) // Use the current cultur for the thread
			{
				// Only CurrentCulture is read, so the new thread's UI culture is also set to it,
				// not to the caller's CurrentUICulture.
				return Create_Culture(start, background, priority, name, System.Threading.Thread.CurrentThread.CurrentCulture);
			}
			else
			{
				return Create_Culture(start, background, priority, name, null);
			}
		}
	}
}
