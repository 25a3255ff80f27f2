/*
 * Three question kinds. Kosul is member 0, so it is the default value.
 */
namespace Renretec.Core.Soru;

public enum OlcuSoruTuru { Kosul, Deger, Soru }
