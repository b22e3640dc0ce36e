/*
 * Pairs a theme id with its dictionary URI and visibility flag.
 */
using System.Windows;
using Microsoft.Win32;

namespace ZALDEREL.Checklist.App.Branding;

public sealed record ThemeDescriptor(string ThemeId, Uri ResourceUri, bool UserVisible = false);
