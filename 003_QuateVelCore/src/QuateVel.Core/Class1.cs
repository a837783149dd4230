/*
 * Declares an empty public class in this namespace, with no members, state or behavior.
 */
namespace QuateVel.Core;

public class Class1
{
}
