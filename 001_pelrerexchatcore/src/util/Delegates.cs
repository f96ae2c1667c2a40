/*
 * Delegate type for parameterless callbacks that return nothing.
 */
namespace pelrerex.chat.core.util
{
    public delegate void NullDelegate();
}
