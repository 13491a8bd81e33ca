/*
 * Marks this build as beta and holds its update feed address.
 */
namespace QuariVik.Desktop;

internal static class BuildEdition
{
  internal const string UpdateFeed = "https://downloads.example/beta/";

  internal static bool IsBeta => true;
}
