/*
 * Seven class slots, from Class1 as 0 through Class7 as 6.
 */
namespace DALROVO
{
    public enum PlayerClassType
    {
        Class1, 
        Class2, 
        Class3, 
        Class4, 
        Class5,
        Class6,
        Class7
    }
}
