using Rendario.Imaging;
using ComputerVisionLibrary;

namespace ComputerVisionLibrary
{
   /// <summary>
   /// define struct for amplitude-phase bitmaps
   /// </summary>
   internal class AmplitudePhaseBitMap: IAmplitudePhaseBitMap
    {
        /// <summary>
        /// amplitude
        /// </summary>
        public IAdornedBitmapSource Amplitude
        {
            get; set;
        }
        /// <summary>
        /// phase
        /// </summary>
        public IAdornedBitmapSource Phase
        {
            get; set;
        }
        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="A"></param>
        /// <param name="P"></param>
        public AmplitudePhaseBitMap(IAdornedBitmapSource A, IAdornedBitmapSource P)
        {
            // Stores the two references as passed; null is not rejected here.
            this.Amplitude = A;
            this.Phase = P;
        }
     }
}
