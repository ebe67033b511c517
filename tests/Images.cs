using OpenCvSharp;

namespace ComputerVisionLibrary.Tests
{
    /// <summary>Small synthetic 8-bit gray images for the tests.</summary>
    internal static class Images
    {
        /// <summary>Uniform noise with a fixed seed, smoothed a little: texture with detail at every place.</summary>
        public static Mat Texture(int width, int height, int seed = 1)
        {
            var pixels = new byte[width * height];
            new System.Random(seed).NextBytes(pixels);
            var img = new Mat(height, width, MatType.CV_8UC1);
            img.SetArray(pixels);
            Cv2.GaussianBlur(img, img, new Size(3, 3), 0);
            return img;
        }

        /// <summary>Flat gray rectangles of random sides (20 to 100 px) on a mid-gray background.</summary>
        public static Mat Blocks(int size, int seed = 1)
        {
            var random = new System.Random(seed);
            var img = new Mat(size, size, MatType.CV_8UC1, new Scalar(128));
            for (int i = 0; i < size * size / 5000; i++)
            {
                int w = random.Next(20, 100), h = random.Next(20, 100);
                img.Rectangle(new Rect(random.Next(size - w), random.Next(size - h), w, h), new Scalar(random.Next(256)), -1);
            }
            return img;
        }

        /// <summary>A copy of the image, Gaussian-blurred with sigma, with the same noise added to it: a defocused acquisition.</summary>
        public static Mat Acquire(Mat specimen, double sigma)
        {
            var img = new Mat();
            if (sigma > 0)
                Cv2.GaussianBlur(specimen, img, new Size(0, 0), sigma);
            else
                specimen.CopyTo(img);
            using (Mat noise = Texture(specimen.Width, specimen.Height, 7))
                Cv2.ScaleAdd(noise, 0.5, img, img);
            return img;
        }

        /// <summary>The image with Gaussian noise of the given sigma added, with a fixed seed.</summary>
        public static Mat WithNoise(Mat image, double sigma, ulong seed = 1)
        {
            var noisy = new Mat();
            using (var noise = new Mat(image.Size(), MatType.CV_32FC1))
            {
                new RNG(seed).Fill(noise, DistributionType.Normal, new Scalar(0), new Scalar(sigma));
                image.ConvertTo(noisy, MatType.CV_32FC1);
                Cv2.Add(noisy, noise, noisy);
                noisy.ConvertTo(noisy, image.Type());
            }
            return noisy;
        }

        /// <summary>A bright square of the given side on a dark background.</summary>
        public static Mat Square(int size, int side, byte background = 20, byte foreground = 200)
        {
            var img = new Mat(size, size, MatType.CV_8UC1, new Scalar(background));
            int start = (size - side) / 2;
            img[new Rect(start, start, side, side)].SetTo(new Scalar(foreground));
            return img;
        }
    }
}
