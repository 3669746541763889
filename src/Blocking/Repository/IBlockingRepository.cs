/*
 * Contract for listing running applications as display entries, implemented by both repositories.
 */
using FenreNix.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FenreNix.Blocking.Repository
{
    public interface IBlockingRepository
    {
        Task<List<WindowsApplicationDisplay>> GetProcesses();
    }
}
