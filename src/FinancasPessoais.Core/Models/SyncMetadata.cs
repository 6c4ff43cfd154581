/*
 * Sync state kept as toolkit-generated properties that raise change notifications when set.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FinancasPessoais.Core.Models;

public partial class SyncMetadata : ObservableObject
{
    [ObservableProperty]
    private int _id = 1;

    /// <summary>
    /// Null until a sync time is assigned.
    /// </summary>
    [ObservableProperty]
    private DateTime? _lastSyncAt;

    [ObservableProperty]
    private string _deviceId = string.Empty;

    [ObservableProperty]
    private bool _dirtyFlag;
}
