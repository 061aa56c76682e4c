/*
 * Selects what an adapter-info request returns into its private buffer. Only the kinds whose
 * result layouts are defined here are listed; the numbers are the header's.
 */
namespace Windows.Wdk.Graphics.Direct3D;

internal enum KMTQUERYADAPTERINFOTYPE
{
 /// <summary>
 /// Fills a D3DKMT_NODEMETADATA for the node named in NodeOrdinalAndAdapterIndex.
 /// </summary>
 KMTQAITYPE_NODEMETADATA=25,
 KMTQAITYPE_NODEPERFDATA=61,
 KMTQAITYPE_ADAPTERPERFDATA=62,
 KMTQAITYPE_ADAPTERPERFDATA_CAPS=63,
 KMTQUITYPE_GPUVERSION=64,
}
