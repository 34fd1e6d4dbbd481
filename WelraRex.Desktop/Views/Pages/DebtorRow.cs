/*
 * Defines one immutable positional record for a row of debt data.
 */
using Avalonia.Controls;
using Avalonia.Media;
using WelraRex.Core.Services;

namespace WelraRex.Desktop.Views.Pages;

/// <summary>
/// Equality compares Name, Phone and Balance together; Balance is compared as an exact double
/// value.
/// </summary>
public sealed record DebtorRow(string Name, string Phone, double Balance);
