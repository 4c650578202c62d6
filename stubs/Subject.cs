// Stand-in for Syrerel.Libraries.Subject, the maker's certificate subject type: the bare type,
// since Models/Multitoken.cs only names it.
namespace Syrerel.Libraries
{
    public class Subject
    {
    }
}
