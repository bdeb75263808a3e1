namespace Rallano;
