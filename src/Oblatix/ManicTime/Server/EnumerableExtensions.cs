/*
 * Treats a null list and an empty list alike, so callers can test both with one call.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server;

public static class EnumerableExtensions
{
	public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this IList<T> collection)
	{
		return collection == null || collection.Count == 0;
	}
}
