using OpenCvSharp;
using System;


// 1.​Primeniti Canny filtar za detekciju intenziteta ivica sa tri različita praga praðenja i tri različite vrednosti za standardnu devijaciju Gauss-filtra. Analizirati rezultate svih devet filtracija (po tri razliiita praga praðenja za svaku od različitih vrednosti σ).​
// 2.​Opisati postupak za ​određivanje ugla ivice u pojedinačnim pikselima ili na različitim tačkama slike primenom filtara izoštravanja (np.Roberts-ov, Prewitt-ov, Sobel-ov, i sl.). Na koji način dobijene ivice ​učiniti tanijim, odnosno hirelom, ali prekinutim, kako bi predstavljale silueta objekata odnosno izdvojile oblike interesantnih objekata? ​Isprobati algoritam i prikazati rezultat.
namespace ComputerVisionLibrary
{
    class AdvancedEdgeEnhancementFilters
    {
        internal static MagnitudeDirection DirectionalEdgeFilter(Mat src)
        {
            float[] filterHorizontalString = new float[] {0,0,0,0.7071f,0,
-0.7071f,-0.3827f,0.3827f,0.9239f,1,
0,-0.9239f,0,0.9239f,0,
-1,-0.9239f,-0.3827f,0.3827f,0.7071f,
0,-0.7071f,0,0,0};
            // Each 25-value array fills a 5x5 kernel row by row; the two kernels give two gradient
            // components for magnitude and angle.
            Mat filterHorizontal = Mat.FromPixelData(5, 5, MatType.CV_32FC1, filterHorizontalString);

            float[] filterVerticalString = new float[] { 0,1,0,0.7071f,0,
0.7071f,0.9239f,0.9239f,0.3827f,0,
0,0.3827f,0,-0.3827f,0,
0,-0.3827f,-0.9239f,-0.9239f,-0.7071f,
0,-0.7071f,0,-1,0};
            Mat filterVertical = Mat.FromPixelData(5, 5, MatType.CV_32FC1, filterVerticalString);


            Mat src2 = new Mat();
            // Float input keeps negative filter responses from being clipped.
            src.ConvertTo(src2, MatType.CV_32FC1);

            Mat horizontalImage = new Mat();
            Cv2.Filter2D(src2, horizontalImage, MatType.CV_32FC1, filterHorizontal);  // H1

            Mat verticalImage = new Mat();
            Cv2.Filter2D(src2, verticalImage, MatType.CV_32FC1, filterVertical);  // H2

            Mat horizontalImageSquared = new Mat();
            Cv2.Pow(horizontalImage, 2, horizontalImageSquared);
            Mat verticalImageSquared = new Mat();
            Cv2.Pow(verticalImage, 2, verticalImageSquared);

            Mat magnitudo = new Mat();
            Cv2.Sqrt((Mat)(horizontalImageSquared + verticalImageSquared),magnitudo);

            Mat direction = new Mat(src2.Size(), src2.Type());
            for (int row = 0; row < src2.Rows; ++row)
            {
                for (int column = 0; column < src2.Cols; ++column)
                {
                    // Atan2 takes the vertical response as y and the horizontal as x, giving
                    // angles in radians from -pi to pi, also when both are 0.
                    float pixel = (float)Math.Atan2(verticalImage.Get<float>(row,column), horizontalImage.Get<float>(row, column));
                    direction.Set<float>(row, column, pixel);
                }
            }

            return new MagnitudeDirection(magnitudo, direction);
        }


        internal static Mat CannyEdgeFilter(Mat src, float thr1, float thr2, float sigma = 1)
        {
            src = BasicSmoothingFilters.Img2Gray(src);
            Mat srcGaussian = BasicSmoothingFilters.GaussianFilter(src, sigma);
            
            double minVal = double.MinValue;
            double maxVal = double.MaxValue;
            // The thresholds are fractions of the brightest smoothed value, e.g. 0.2 times 200
            // gives 40.
            Cv2.MinMaxLoc(srcGaussian, out minVal, out maxVal);

            thr1 = (float)(thr1 * maxVal);
            thr2 = (float)(thr2 * maxVal);

            Mat srcCanny = new Mat();
            Cv2.Canny(srcGaussian, srcCanny, thr1, thr2);
            return srcCanny;
        }


        internal static Mat RidgeFilter(Mat src)
        {

            
            Mat src2 = new Mat();
            // Float second derivatives keep sign; an 8-bit depth would drop negative curvature.
            src.ConvertTo(src2, MatType.CV_32FC1);

            Mat srcX = new Mat();
            Mat srcY = new Mat();
            Cv2.Sobel(src2, srcX, src2.Type(), 1, 0, 3, borderType : BorderTypes.Replicate);
            Cv2.Sobel(src2, srcY, src2.Type(), 0, 1, 3, borderType: BorderTypes.Replicate);

            // d2f/dx2
            Mat srcXX = new Mat();
            Mat srcYY = new Mat();
            Mat srcXY = new Mat();
            Cv2.Sobel(srcX, srcXX, srcX.Type(), 1, 0, 3, borderType: BorderTypes.Replicate);
            Cv2.Sobel(srcY, srcYY, srcY.Type(), 0, 1, 3, borderType: BorderTypes.Replicate);
            // The mixed derivative takes d/dy of the x derivative.
            Cv2.Sobel(srcX, srcXY, srcX.Type(), 0, 1, 3, borderType: BorderTypes.Replicate);

            Mat srcXX2 = (Mat)srcXX.Mul(srcXX);
            Mat srcXY2 = (Mat)srcXY.Mul(srcXY);
            Mat srcYY2 = (Mat)srcYY.Mul(srcYY);
            Mat srcXXYY = (Mat)srcXX.Mul(srcYY);



            // This is (fxx - fyy)^2 + 4 fxy^2, the discriminant of the Hessian; its root is the
            // eigenvalue spread, so the sum is never negative.
            Mat srcMagnitudo = (Mat)(srcXX2 + (srcXY2 + srcXY2 + srcXY2 + srcXY2 ) - ( srcXXYY + srcXXYY )+ srcYY2);
            Mat srcMagnitudo2 = new Mat();
            Cv2.Sqrt(srcMagnitudo, srcMagnitudo2);

            // fxx + fyy + root equals twice the larger Hessian eigenvalue.
            Mat srcDif = (Mat)(srcXX + srcYY + srcMagnitudo2);

            Mat src3 = new Mat();
            // Scaling by 0.5 turns the doubled sum into the larger eigenvalue before conversion to
            // the source type.
            srcDif.ConvertTo(src3, src.Type(),0.5);

            return src3;
        }



    }
}
