namespace PrivaFen.Models;

/// <summary>An edit of a value in place.</summary>
internal delegate void RefAction<T>(ref T value);
