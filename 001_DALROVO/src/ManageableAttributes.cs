/*
 * Declares two empty marker attributes with no members.
 */
namespace DALROVO
{
    public class ManageableAttribute : System.Attribute
    {
    }

    public class ManageableDataAttribute : System.Attribute
    {
    }
}
