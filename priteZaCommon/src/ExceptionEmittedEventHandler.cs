/*
 * Declares the sender-plus-arguments signature for handlers of exception-emitted events.
 */
namespace priteZaCommon
{
    public delegate void ExceptionEmittedEventHandler(object sender, ExceptionEmittedEventArgs e);
}
