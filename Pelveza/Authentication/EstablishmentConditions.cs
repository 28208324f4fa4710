using System;
using Pelveza.PrincipalCore;

namespace Pelveza.Authentication;

// What establishment was LEARNED, carried forward for who may continue it (ADR-016).
public sealed record EstablishmentConditions(
    DateTimeOffset EstablishedAt,
    PrincipalRecognition RecognitionAtEstablishment);
