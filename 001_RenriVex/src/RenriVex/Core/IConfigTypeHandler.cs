/*
 * Contract for testing a requested name, listing entries and writing configuration.
 */
using Zaltaria.Events;

namespace RenriVex.Core;

public interface IConfigTypeHandler
{
    bool Can(string requested);
    ConfigEntry[] Entries(Configuration configuration);
    void WriteAll(Configuration configuration);
}
