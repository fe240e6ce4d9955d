/*
 * Three-way answer to an appointment question; Unknown is zero, so it is the default value.
 */
using SalonCheckin.Models;
using SalonCheckin.Services.Interfaces;
using SalonCheckin.State;

namespace SalonCheckin.AppointmentVisitFlow;

public enum AppointmentReply
{
    Unknown,
    Yes,
    No
}
