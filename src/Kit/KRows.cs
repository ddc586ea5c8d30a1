using System;
using System.Collections.Generic;
using UnityEngine;

namespace PrivaFen.Kit;

/// <summary>
/// A pool of list rows under one parent: Show(i) makes row i on first use and shows it, Trim(n) hides
/// every row from n on, so a redraw reuses the rows it already built.
/// </summary>
internal sealed class KRows<T>
{
    private readonly Transform _parent;
    private readonly Func<Transform, T> _make;
    private readonly Func<T, RectTransform> _rectOf;
    private readonly List<T> _rows = new();

    internal KRows(Transform parent, Func<Transform, T> make, Func<T, RectTransform> rectOf)
    {
        _parent = parent;
        _make = make;
        _rectOf = rectOf;
    }

    internal T Show(int index)
    {
        while (_rows.Count <= index) _rows.Add(_make(_parent));
        var row = _rows[index];
        var go = _rectOf(row).gameObject;
        if (!go.activeSelf) go.SetActive(true);
        return row;
    }

    internal void Trim(int count)
    {
        for (var i = Math.Max(0, count); i < _rows.Count; i++)
        {
            var go = _rectOf(_rows[i]).gameObject;
            if (go.activeSelf) go.SetActive(false);
        }
    }
}
