/*
 * Handler signature taking a sender object and a MyEventArgsByteArray argument.
 */
namespace DotNetUtilities.EventArgsClasses
{
	internal delegate void OnByteArrayCallback(object sender, MyEventArgsByteArray e);
}
