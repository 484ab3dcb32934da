/*
 * Handler signature taking a sender object and a MyEventArgsInt argument.
 */
namespace DotNetUtilities.EventArgsClasses
{
	internal delegate void OnIntCallback(object sender, MyEventArgsInt e);
}
