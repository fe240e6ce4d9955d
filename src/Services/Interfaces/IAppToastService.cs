/*
 * Toast contract with a Show call for message text and an event that carries message strings.
 */
using System;

namespace SalonCheckin.Services.Interfaces;

public interface IAppToastService
{
    event Action<string>? ToastRequested;
    void Show(string message);
}
