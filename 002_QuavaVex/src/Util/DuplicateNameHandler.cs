/*
 * Resolves a favorite's name clash; given names to avoid, it returns a new name through newName
 * and a bool result.
 */
using QuavaVex.Models.Favorites;
using System.Collections.Generic;

namespace QuavaVex.Util
{
  public delegate bool DuplicateNameHandler(IFavoriteItem favoriteItem, IEnumerable<string> invalidNames, out string newName);
}
