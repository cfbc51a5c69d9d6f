/*
 * Holds the optional callbacks the settings window invokes for its actions, and a flag that mutes
 * change handlers while saved settings load into controls.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace SolneRen;

public partial class SettingsWindow:Window
{
    private readonly Action? openWallet;private readonly Func<Task>? cloudLogin;private readonly Action? openSession;private readonly Action? verifyMain;private readonly Action? bridgeTest;private readonly Func<Task>? disconnectAll;private bool settingsLoading;
    private readonly Func<Task<string>>? approvedSites;private readonly Func<string,Task>? revokeSite;
}
