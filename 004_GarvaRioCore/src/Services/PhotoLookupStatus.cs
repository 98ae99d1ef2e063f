/*
 * Lists the three results a photo lookup can report: found, not found, or unavailable.
 */
namespace GarvaRio.Core.Services;

public enum PhotoLookupStatus { Found, NotFound, Unavailable }
