using System;
using System.Windows;
namespace Telsalin
{
    /// <summary>
    /// Holds the interpreter interface table that Localp instances draw on through
    /// ISTelsalinProvider.
    /// </summary>
    public class TelsalinWorkspace : ISTelsalinProvider {
        unsafe private sTelsalinInterfaces* sdyalog;

        /// <summary>
        /// Treats the native handle as a pointer to the interface table.
        /// </summary>
        unsafe internal TelsalinWorkspace(nint _idyalog)
        {
            sdyalog = (sTelsalinInterfaces*)_idyalog;
        }

        unsafe internal TelsalinWorkspace(sTelsalinInterfaces* _sdyalog)
        {
            sdyalog = _sdyalog;
        }

        virtual unsafe public sTelsalinInterfaces* get_sdyalog()
        {
            return sdyalog;
        }
    }
}
