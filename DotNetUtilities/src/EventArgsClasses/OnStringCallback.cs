/*
 * Handler signature taking a sender object and a MyEventArgsString argument.
 */
namespace DotNetUtilities.EventArgsClasses
{
	internal delegate void OnStringCallback(object sender, MyEventArgsString e);
}
