/*
 * Per-day store of check-in records with save, update and delete. It also reports the highest
 * ticket sequence used for a given day key.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface ICheckInStorageService
{
    Task<IReadOnlyList<CheckInRecord>> LoadRecords(DateTime date);
    Task SaveRecord(CheckInRecord record);
    Task UpdateRecord(CheckInRecord record);
    Task DeleteRecord(CheckInRecord record);
    Task<int> GetMaxTicketSequenceForDay(string dayKey);
}
