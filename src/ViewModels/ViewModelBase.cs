/*
 * Common ReactiveUI base that gives every view model property-change notification.
 */
using ReactiveUI;

namespace Keysight.SmartInstaller.ViewModels;

public class ViewModelBase : ReactiveObject;
