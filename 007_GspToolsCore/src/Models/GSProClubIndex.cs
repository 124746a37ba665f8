/*
 * Club indices counting up by one from Driver at zero to Putter at 26.
 */
namespace GspTools.Core.Models;

public enum GSProClubIndex
{
    Driver = 0,
    Wood2, Wood3, Wood4, Wood5, Wood6, Wood7,
    Hybrid2, Hybrid3, Hybrid4, Hybrid5, Hybrid6, Hybrid7,
    Iron1, Iron2, Iron3, Iron4, Iron5, Iron6, Iron7, Iron8, Iron9,
    PWedge, GWedge, SWedge, LWedge,
    Putter
}
