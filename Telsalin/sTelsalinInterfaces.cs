using Telsalin.Interop;

namespace Telsalin
{
    /// <summary>
    /// The interpreter's interface table, filled by the host.
    /// </summary>
    public unsafe struct sTelsalinInterfaces
    {
        public delegate* unmanaged<int, int, uint, Pocket*> getarray;
        public delegate* unmanaged<LOCALP*> regp;
        public delegate* unmanaged<Pocket*, void> release;
        public delegate* unmanaged<Pocket**, void> squeeze;
    }

    public interface ISTelsalinProvider
    {
        unsafe sTelsalinInterfaces* get_sdyalog();
    }
}
