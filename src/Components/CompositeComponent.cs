/*
 * Declares an abstract class with no members or behavior of its own.
 */
namespace WinSnapper.Components
{
    public abstract class CompositeComponent
    {

    }
}
