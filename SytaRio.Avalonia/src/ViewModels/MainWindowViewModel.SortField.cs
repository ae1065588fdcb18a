/*
 * Nests in the main window view model an enumeration of the fields a file list can be sorted by.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SytaRio.Core;
using SytaRio.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Data.Common;
using System.Diagnostics;
using static System.Diagnostics.Process;
using System.Text.Json;
using System.Runtime;
using Microsoft.Win32;

namespace SytaRio.App.Avalonia.ViewModels
{
    public partial class MainWindowViewModel
    {
        public enum FileSortField
        {
            /// <summary>
            /// First member, so it has the value 0 and is the default of any unset FileSortField;
            /// reordering members would shift all their numeric values.
            /// </summary>
            Unsorted,
            Custom,
            FileName,
            Size,
            ImageType,
            ModifiedDate,
            ImageTakenTime,
            Diskorder
        }
    }
}
