/*
 * Sorts books or file paths newest first and breaks equal timestamps by ordinal id or path, so the
 * result does not depend on input enumeration order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanriRix.Maui;

/// <summary>Deterministic ordering independent of filesystem or platform enumeration order.</summary>
public static class ImportedBookOrdering
{
  /// <summary>
  /// A missing import time counts as DateTimeOffset.MinValue, so undated books go after all dated
  /// ones; two undated books "b" and "a" come out as "a", "b".
  /// </summary>
  public static IReadOnlyList<T> NewestFirst<T>(IEnumerable<T> books,
    Func<T, DateTimeOffset?> importedAt, Func<T, string> id) =>
    books.OrderByDescending(book => importedAt(book) ?? DateTimeOffset.MinValue)
      .ThenBy(id, StringComparer.Ordinal)
      .ToArray();

  /// <summary>
  /// Equal write times fall back to ordinal path order, so "B.epub" comes before "a.epub".
  /// </summary>
  public static IReadOnlyList<string> NewestFirst(IEnumerable<string> paths, Func<string, DateTime> lastWriteUtc) =>
    paths.OrderByDescending(lastWriteUtc)
      .ThenBy(path => path, StringComparer.Ordinal)
      .ToArray();
}
