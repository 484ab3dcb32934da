/*
 * Handler signature taking a sender object and a MyEventArgsEmpty argument.
 */
namespace DotNetUtilities.EventArgsClasses
{
	internal delegate void OnEmptyCallback(object sender, MyEventArgsEmpty e);
}
