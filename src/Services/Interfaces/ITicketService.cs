/*
 * Ticket contract: create a ticket, draw its barcode as a bitmap that defaults to 400 by 120, and
 * print or reprint with an optional completion callback.
 */
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SalonCheckin.Models;

namespace SalonCheckin.Services.Interfaces;

public interface ITicketService
{
    Task<Ticket> GenerateTicketAsync();
    BitmapSource GenerateBarcodeImage(string barcodeValue, int width = 400, int height = 120);
    Task PrintTicketAsync(Ticket ticket, CheckInSession session, Action? onCompleted = null);
    Task ReprintTicketAsync(CheckInRecord record, Action? onCompleted = null);
}
