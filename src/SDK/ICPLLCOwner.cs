/*
 * The program that owns SDK devices and lists; the host hands it in when it creates them.
 */
namespace SOLNOTEC.SDK
{
    public interface ICPLLCOwner
    {
    }
}
