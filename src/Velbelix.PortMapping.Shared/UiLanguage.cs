/*
 * Lists the interface languages in an order that UiLocalization uses as array indexes.
 */
namespace Velbelix.PortMapping.Shared;

public enum UiLanguage
{
    English,
    German,
    Ukrainian
}
