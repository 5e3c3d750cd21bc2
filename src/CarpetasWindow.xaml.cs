/*
 * Edits a copy of a folder list in a dialog. Folders are added through a folder picker or removed
 * by selecting them, and the caller reads Carpetas once the dialog returns true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace MiNube.Desktop;

public partial class CarpetasWindow : Window
{
    public List<string> Carpetas { get; private set; }

    public CarpetasWindow(List<string> carpetas)
    {
        InitializeComponent();
        // Copied, so the caller's list is unchanged unless it reads this property back.
        Carpetas = new List<string>(carpetas);
        listCarpetas.ItemsSource = Carpetas;
    }

    private void BtnAgregar_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Elige una carpeta para sincronizar",
            ShowNewFolderButton = true
        };
        if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Paths are compared ignoring case, so picking C:\Data after c:\data adds nothing.
            if (!Carpetas.Any(c => string.Equals(c, dlg.SelectedPath, StringComparison.OrdinalIgnoreCase)))
            {
                Carpetas.Add(dlg.SelectedPath);
                // A plain List raises no change notifications, so the bound list must be refreshed
                // by hand.
                listCarpetas.Items.Refresh();
            }
        }
    }

    private void BtnQuitar_Click(object sender, RoutedEventArgs e)
    {
        if (listCarpetas.SelectedItem is string sel)
        {
            Carpetas.Remove(sel);
            listCarpetas.Items.Refresh();
        }
    }

    private void BtnListo_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }
}
