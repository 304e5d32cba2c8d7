/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
#nullable enable

namespace Telvanex.Drivers.ZalneVikSimulated
{
   class ZalneVikDriverEnumerator
   {
      public ZalneVikDriverEnumerator()
      {
      }
   }
}
