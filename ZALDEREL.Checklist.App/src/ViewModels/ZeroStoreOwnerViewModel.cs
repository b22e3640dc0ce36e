/*
 * Supplies the fixed welcome texts shown to an owner with no stores; the hint passes two wordings
 * to ProductTerminology.Current, which returns the text displayed.
 */
using System.Windows;
using System.Windows.Threading;
using ZALDEREL.Checklist.Application;
using ZALDEREL.Checklist.Application.Models;
using ZALDEREL.Checklist.Application.Services;
using ZALDEREL.Checklist.Domain;

namespace ZALDEREL.Checklist.App.ViewModels;

public sealed class ZeroStoreOwnerViewModel
{
    public string Title => "Добро пожаловать";
    public string Message => "У вас пока нет торговых точек.";
    public string Hint => ProductTerminology.Current(
        "Добавьте первую торговую точку, чтобы настроить задачи и подключить компьютер магазина.",
        "Добавьте первую точку, чтобы настроить задачи и подключить её компьютер.");
}
