/*
 * Implements the filter operator. The filter name is popped first and selects a handler, which
 * pops the data source below it and wraps it in a PSFileFromString, PSFileFromFile or
 * PSFileFromProc bounded by a count or an end marker. The handler then pushes a decoding filter
 * over that source. Names that have no decoder drain their source and push a PSEmptyFilter, and
 * any other name throws.
 */
namespace Quaneren.IO.PostScript
{
    /// <summary>
    /// Applies a \c /filter to the current datasource.  Filters include:
    ///     \c CCITTFaxDecode       NOT IMPLEMENTED
    ///     \c DCTDecode            NOT IMPLEMENTED
    ///     \c ASCII85Decode                IMPLEMENTED
    ///     \c ASCIIHexDecode               IMPLEMENTED
    ///     \c RunLengthDecode              IMPLEMENTED
    ///     \c LZWDecode            NOT IMPLEMENTED
    ///
    /// Usage:
    ///     \c /filterarg [/PARAM0 ARG0] [/PARAM1 ARG1]...[/filtername] filter
    /// </summary>
    [BuiltInOp("filter")]
    public class PSFilterOp : PSOp
    {
        public override void Exec(PSContext context)
        {
            PSName nm = context.PopName();
            switch(nm.Value) {
                case "SubFileDecode":
                    SubFileDecode(context);
                    break;
                case "ASCII85Decode":
                    ASCII85Decode(context);
                    break;
                case "ASCIIHexDecode":
                    ASCIIHexDecode(context);
                    break;
                case "RunLengthDecode":
                    RunLengthDecode(context);
                    break;
                case "CCITTFaxDecode":
                    EmptyDecode(context);
                    break;
                case "DCTDecode":
                    EmptyDecode(context);
                    break;
                case "LZWDecode":
                    EmptyDecode(context);
                    break;
                default:
                    throw new PsxmlException(string.Format("Filter {0} not implemented.", nm));
            }
        }

        private PSFile GetFileSource(PSObject obj, PSContext context, int nEODin, PSString strEOD) {
            // An empty marker with count 0 becomes -1, which PSSubFile treats as no limit, so the
            // raw string or file is read to its end.
            int nEOD = (strEOD.Length == 0 && nEODin == 0) ? -1 : nEODin;
            PSFile fSource;
            if(obj is PSString) { 
                    fSource = new PSFileFromString(obj as PSString, nEOD, strEOD);
                }
                else if(obj is PSFile) {
                    fSource = new PSFileFromFile(obj as PSFile, nEOD, strEOD, context);
                }
                else if(obj is PSProc) {
                    fSource = new PSFileFromProc(obj as PSProc, nEOD, strEOD, context);
                }
                else {
                    throw new PsxmlException("Expected string|file|proc, Got \"" + obj.ToString() + "\"");
                }
            return fSource;
        }

        /// <summary>
        /// Expects the operands source, count and string beneath the name; for example, (data) 2 ()
        /// /SubFileDecode filter reads as "da". A parameter dictionary on top is refused, while one
        /// just above the source is logged and skipped.
        /// </summary>
        private void SubFileDecode(PSContext context) {
            PSObject obj = context.Pop();
            if(obj is PSDictionary) { 
                //in LL3 operands can be printed behind the p/v pairs.
                throw new PsxmlException("LL3 extentions of SubFileDecode not implemented.");
            }
            else {
                // The popped object was only inspected, so it is put back and then popped as the
                // marker string.
                context.Push(obj);
            }
      
            //do actual subfilter arguments
            PSString strEODin = context.PopS();
            PSNumber nEODin = context.PopN();

            obj = context.Pop();
            if(obj is PSDictionary) {
                //in LL3 operands can be printed in front of the p/v pairs.
                ImportLog.WriteLine("Possible LL3 error with SubFileDecode dictionary.");
                obj = context.Pop();
            }

            PSFile fSource = GetFileSource(obj, context, (int)nEODin.DoubleValue, strEODin);
            context.Push(fSource);
        }

        private void ASCII85Decode(PSContext context) {
             // Count 1 with marker "~>" makes the source end just before the first "~>", which the
             // decoder never sees.
             PSFile fSource = GetFileSource(context.Pop(), context, 1, new PSString("~>"));
            PSASCII85Filter filt = new PSASCII85Filter(fSource);
            context.Push(filt);
        }

        private void ASCIIHexDecode(PSContext context) {
            // The hex data uses the same "~>" bound, and the hex filter also stops on its own at
            // the first '>'.
            PSFile fSource = GetFileSource(context.Pop(), context, 1, new PSString("~>"));
            PSASCIIHexFilter filt = new PSASCIIHexFilter(fSource);
            context.Push(filt);                                            
        }

        private void RunLengthDecode(PSContext context) {
            // The source has no limit here, because the decoder ends on its own at the length byte
            // 128.
            PSFile fSource = GetFileSource(context.Pop(), context, -1, new PSString(""));
            PSRunLengthFilter filt = new PSRunLengthFilter(fSource);
            context.Push(filt);
        }

        private void EmptyDecode(PSContext context) {
            PSObject obj = context.Pop();
            // A parameter dictionary above the source is skipped.
            if(obj is PSDictionary) {
                obj = context.Pop();
            }
            PSFile fSource = GetFileSource(obj, context, -1, new PSString(""));

            // An empty filter is not drained, since its reads return 0 forever. Any other source
            // is read to its end, and the "EOF!" exception from a line reader is taken as that
            // end.
            if(!(obj is PSEmptyFilter)) {
                try {
                    while(fSource.Read() >= 0);
                }
                catch(PsxmlException exc) {
                    if(exc.Message != "EOF!") {
                        throw;
                    }
                }
            }
            
            PSEmptyFilter empty = new PSEmptyFilter();
            context.Push(empty);
            
        }
    }   

}
