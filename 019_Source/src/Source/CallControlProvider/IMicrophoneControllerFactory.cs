/*
 * Declares a factory whose Create returns an IMicrophoneController.
 */
namespace CallControl.CallControlProvider;

public interface IMicrophoneControllerFactory
{
    IMicrophoneController Create();
}
