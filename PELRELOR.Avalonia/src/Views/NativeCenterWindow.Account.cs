/*
 * Lists the three account tabs: Store, History and PendingReceipts.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace PELRELOR.Avalonia.Views;

public enum NativeAccountTab { Store, History, PendingReceipts }
