/*
 * Handler signature taking a sender object and a MyEventArgsObject argument.
 */
namespace DotNetUtilities.EventArgsClasses
{
	internal delegate void OnObjectCallback(object sender, MyEventArgsObject e);
}
