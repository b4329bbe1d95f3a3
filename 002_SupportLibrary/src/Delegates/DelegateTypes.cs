/*
 * Delegate signatures for the callback shapes that cDecoupledCallback accepts.
 */
namespace SupportLibrary.Delegates
{
	public delegate void dVoidMethod();
	public delegate void dVoidMethodObject(object o);
	public delegate void dVoidMethodObjectArray(object[] o);
	public delegate object dObjectMethodObject(object o);
}
