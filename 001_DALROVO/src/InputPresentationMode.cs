/*
 * Three input presentations, with Keyboard as the zero default.
 */
namespace DALROVO
{
    public enum InputPresentationMode
    {
        Keyboard,
        Gamepad,
        Touch
    }
}
