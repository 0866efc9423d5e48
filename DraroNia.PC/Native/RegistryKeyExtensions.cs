/*
 * Extension helpers that wrap registry lookups in Maybe after rejecting a null key with
 * ArgumentNullException.
 */
using DraroNia.Portable.ADT.Maybe;
using Microsoft.Win32;
using System;

namespace DraroNia.PC.Native
{
  public static class RegistryKeyExtensions
  {
    public static Maybe<RegistryKey> MaybeOpenSubKey(this RegistryKey key, String name)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }
      return key.OpenSubKey(name);
    }

    public static Maybe<T> MaybeGetValue<T>(this RegistryKey key, String name) where T : class
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }
      // The as cast turns a value of another type into null, the same result as a missing value.
      return key.GetValue(name) as T;
    }
  }
}
