/*
 * Returns a StaffTile from a single parameterless Read method.
 */
using WelmeTor.Models;

namespace WelmeTor.Services;

public interface IStaffTileProvider
{
    StaffTile Read();
}
