using OpenCvSharp;
using System;


namespace ComputerVisionLibrary
{
    class AdvancedContrastFilters
    {

        // Local contrast enhancement    http://www.roborealm.com/help/Local_Contrast_Enhancement.php (Adaptivni filtar izostravanja)
        // "Local Gray Value Modification based on Local Mean and Standard Deviation" iz knjige
        // The method can be used to enhance contrast of a gray scale image, while preserving edges and fine details
        // the method can efectively suppress noise in the homogeneous regions, while preserving the
        // sharpness of edges and fine details.
        // de noise - odšumljivanje (smoothing)
        // sharpness - oštrenje
        internal static Mat NonLinearContrastEnhancementFilter(Mat src, int windowSize, float thr = 0)  // thr [0,255] ; windowSize 2*k+1  ; 
        {
            // normalizuje sivi opseg src između 0 i 255
            Mat image = BasicSmoothingFilters.Img2Gray(src);

            // Stretching to 0..255 first makes the fixed 255 and 128 constants below fit the data,
            // whatever the input range.
            image = BasicUtilityFilters.LinearScaleFilterMinMax(image, 0, 255);
            // Float is needed because the quadratic and square-root steps produce fractional and
            // negative values that an 8-bit image would clip.
            image.ConvertTo(image, MatType.CV_32FC1, 1, 0);  // mat.ConvertTo(matForConversion, MatType.CV_32FC1, alpha, beta) i=alpha*i+beta 


            Mat meanImage = BasicSmoothingFilters.MeanFilter(image, windowSize, windowSize);
            Mat minImage = BasicSmoothingFilters.MinFilter(image, windowSize, windowSize);
            Mat maxImage = BasicSmoothingFilters.MaxFilter(image, windowSize, windowSize);

            Mat s1 = new Mat(image.Size(), MatType.CV_32FC1);
            Mat m1 = new Mat(image.Size(), MatType.CV_32FC1);
            Mat s3 = new Mat(image.Size(), MatType.CV_32FC1);



            for (int row = 0; row < image.Rows; ++row)
            {
                for (int column = 0; column < image.Cols; ++column)
                {
                    // The local range max-min drives the gain: at or below thr, s follows the
                    // lower circular arc; above it, the upper arc up to 255.
                    float s2 = Math.Abs(maxImage.Get<float>(row, column) - minImage.Get<float>(row, column));
                    float s = 0;
                    if (s2 <= thr)
                    {
                        // With thr 0 the first branch is reached only when the range is 0; s is
                        // then 0 and later divisions by s are not finite.
                        s = (thr - (float)Math.Sqrt(thr*thr-s2*s2)); // dobro izabran s kako da nema oveh velikih razlika izmedju prethodnog i sledeceg piksela 
                    }
                    else
                    {
                        s = (thr + (float)Math.Sqrt((255-thr)*(255-thr)- (255-s2)*(255-s2)));    // tackasta linija nakon l1-l2 =thr na grafiku s(l)
                    }

                    // x1 i x2 su neophodni da preslikaju x (src.Get<float>(i, j)) u x-osu [minImage,maxImage]
                    if (maxImage.Get<float>(row, column) - minImage.Get<float>(row, column) > 0)
                    {
                        // Maps the pixel into its window's range scaled to s, e.g. value 100, min
                        // 50, max 150, s 200 gives 100.
                        m1.Set<float>(row, column, s * (image.Get<float>(row, column) - minImage.Get<float>(row, column)) / (maxImage.Get<float>(row, column) - minImage.Get<float>(row, column)));
                        s1.Set<float>(row, column, s * (meanImage.Get<float>(row, column) - minImage.Get<float>(row, column)) / (maxImage.Get<float>(row, column) - minImage.Get<float>(row, column)));
                    }
                    else
                    {
                        // A flat window has no range to map into, so both mapped values are zeroed
                        // instead of dividing by zero.
                        m1.Set<float>(row, column, 0);
                        s1.Set<float>(row, column, 0);
                    }

                    // s varira od -1 do 1
                    // kada s pozitivan slika će biti svetlija
                    // koeficijenti kvadratne funkcije
                    float s4 = (m1.Get<float>(row, column) - s1.Get<float>(row, column)) / 128;
                    // The clamp keeps the curvature factor in [-1, 1]; a mapped difference of 128
                    // or more saturates it.
                    if (s4 > 1)
                    {
                        s4 = 1;
                    }
                    if (s4 < -1)
                    {
                        s4 = -1;
                    }
                    float a = s4 / (2 * s);
                    float b = (s4 / s) * m1.Get<float>(row, column) - s4 - 1;
                    float c = (s4 / (2 * s)) * (m1.Get<float>(row, column) * m1.Get<float>(row, column)) - s4 * m1.Get<float>(row, column) + m1.Get<float>(row, column);
                    float s3_ = 0;
                    // A negative discriminant leaves the root at 0, so the pixel becomes just its
                    // window minimum. With a of 0 (the pixel at its window mean) the equation is
                    // linear, and its root is -c / b.
                    if (a == 0)
                        s3_ = -c / b;
                    else if (b * b - 4 * a * c >= 0)
                        s3_ = (-b - (float)Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
                    s3_ = s3_ + minImage.Get<float>(row, column);

                    s3.Set<float>(row, column, s3_);
                    
                }

            }

            // The result is rescaled to 0..255 again before converting back to the source type, so
            // type conversion does not saturate.
            s3 = BasicUtilityFilters.LinearScaleFilterMinMax(s3, 0, 255);
            s3.ConvertTo(s3, src.Type(), 1, 0);


            return s3;
        }


    }
}
